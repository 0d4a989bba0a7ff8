/*
 * Creates a reader from its class name by reflection over this assembly.
 */
using System.Reflection;

namespace RFIDLib
{
    public static class RFIDReaderFactory
    {
        /// <summary>
        /// 获取指定RFID接收机实例对象
        /// </summary>
        /// <param name="strName">接收机类名，不包含命名空间</param>
        /// <returns>接收基类的实例对象</returns>
        public static RFIDReader GetRfidReader(string strName)
        {
            Assembly asmb = Assembly.GetExecutingAssembly();
            // The namespace is prefixed, so "TcpReader_5" becomes "RFIDLib.TcpReader_5"; an
            // unknown name makes CreateInstance return null, and null is returned.
            return (RFIDReader)asmb.CreateInstance("RFIDLib." + strName);
        }
    }
}
