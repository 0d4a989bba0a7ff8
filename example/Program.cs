/*
 * Console example that builds a reader from a class name given on the command line, prints its
 * on-line and off-line notifications, and can limit which bus addresses it uses. It starts the
 * reader with the given parameter, prints the collected tags once a second from a timer, and stops
 * the reader after Enter or end of input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RFIDLib;

namespace Example
{
    /// <summary>
    /// 示例：按类名获取接收机，打印上下线通知和每秒读到的标签，回车或输入结束时停止
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The factory is only asked when both the class and the parameter are given; with
            // fewer arguments reader stays null and the usage text is printed.
            RFIDReader reader = args.Length >= 2 ? RFIDReaderFactory.GetRfidReader(args[0]) : null;
            if (reader == null)
            {
                // With enough arguments, a null reader means the factory did not know the class
                // name.
                if (args.Length >= 2)
                    Console.WriteLine("unknown reader class: {0}", args[0]);
                Console.WriteLine("usage: CLASS PARAM [ADDR,ADDR...]");
                Console.WriteLine("  TCP:    TcpReader_5 127.0.0.1,6000");
                Console.WriteLine("  RS-485: RS485Reader_5 3,9600,0 1,2");
                return;
            }
            reader.OnLineNotify += (devID, data) => Console.WriteLine("online  addr:{0} data:{1}", devID, data);
            reader.OffLineNotify += (devID, data) => Console.WriteLine("offline addr:{0} data:{1}", devID, data);
            // The third argument is a comma list such as "1,2", which becomes the byte list {1,
            // 2}; byte.Parse throws on a value outside 0-255 before Start is reached.
            if (args.Length >= 3)
                reader.SetReaderList(args[2].Split(',').Select(byte.Parse).ToList());
            try
            {
                // Start throws on a malformed parameter; its message is printed and the program
                // exits.
                reader.Start(args[1]);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return;
            }
            // The timer first fires after 1000 ms and then every 1000 ms; disposing it when
            // ReadLine returns ends the callbacks before Stop is called.
            using (new Timer(PrintTags, reader, 1000, 1000))
                Console.ReadLine();
            reader.Stop();
        }

        static void PrintTags(object obj)
        {
            // The TCP tests show that a second call straight after the first returns nothing, so
            // each tick prints only what came in since the previous tick.
            List<TAGDATA> listTag = ((RFIDReader)obj).GetTagData();
            foreach (TAGDATA tag in listTag)
            {
                Console.WriteLine("addr:{0} tag:{1} voltLow:{2} key:{3} wakeup:{4} signal:{5} ip:{6} time:{7}",
                    tag.readerID, tag.tagID, tag.bVoltLow, tag.bPressKey, tag.wakeupSrcID,
                    tag.signalStrength, tag.strReaderIP, tag.time);
            }
        }
    }
}
