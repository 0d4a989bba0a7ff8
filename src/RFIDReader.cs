/*
 * Defines the tag record and the abstract receiver that every concrete reader derives from. A
 * subclass's Start launches background threads that talk to the hardware and hand each complete
 * reply frame to its Parse override. Parse turns the frame into TAGDATA entries and stores them in
 * m_listTagData while holding m_mutex. Consumers drain that shared buffer through GetTagData under
 * the same mutex, and DeviceOnLine/DeviceOffLine raise the public events on whichever worker
 * thread saw the change.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RFIDLib
{
    /// <summary>
    /// devID is the reader's address byte; the shown readers pass null as data from serial readers
    /// and the reader's IP text from TCP readers.
    /// </summary>
    public delegate void dgDeviceNotify(byte devID, object data);

    /// <summary>
    /// 读取的标签数据结构
    /// </summary>
    public struct TAGDATA
    {
        /// <summary>
        /// 声明标签的接收机地址索引
        /// </summary>
        public byte readerID;
        /// <summary>
        /// DualBand模块中无线唤醒源地址
        /// </summary>
        public byte wakeupSrcID;
        /// <summary>
        /// DualBand模块中无线信号强度
        /// </summary>
        public byte signalStrength;
        /// <summary>
        /// 标签ID
        /// </summary>
        public uint tagID;

        /// <summary>
        /// 电量状态
        /// </summary>
        public bool bVoltLow;

        /// <summary>
        /// 带按键功能标签的按键状态
        /// </summary>
        public bool bPressKey;

        /// <summary>
        /// 声明标签的接收机IP地址（只有TCP接口的接收机有效）
        /// </summary>
        public string strReaderIP;
        /// <summary>
        /// 标签进入该接收机的时间
        /// </summary>
        public DateTime time;
    };

    /// <summary>
    /// 接收机基类
    /// </summary>
    public abstract class RFIDReader
    {
        /// <summary>
        /// 互斥锁
        /// </summary>
        protected Mutex m_mutex = new Mutex(false);

        /// <summary>
        /// 标记是否开始接收数据
        /// </summary>
        protected bool m_bRunning;

        /// <summary>
        /// 标签数据（数据采用缓存机制，保证数据不丢失）
        /// </summary>
        protected List<TAGDATA> m_listTagData = new List<TAGDATA>();

        /// <summary>
        /// 指定要读取或读取的所有接收机的地址索引（有效范围 1~255）
        /// </summary>
        protected List<byte> m_listReaderID = new List<byte>();

        /// <summary>
        /// 所有接收机上线通知的委托
        /// </summary>
        public event dgDeviceNotify OnLineNotify;

        /// <summary>
        /// 所有接收机下线通知的委托
        /// </summary>
        public event dgDeviceNotify OffLineNotify;

        /// <summary>构造函数
        /// 
        /// </summary>
        protected RFIDReader() { }


        /// <summary>
        /// Each subclass splits strParam on commas and checks the field count: three fields for
        /// serial readers, two for TCP readers.
        /// </summary>
        public abstract void Start(string strParam);
        public abstract void Stop();

        /// <summary>
        /// Linear search that compares only tagID, so the same tag heard by two readers maps to one
        /// index; returns the first match or -1, and callers hold m_mutex around it and the
        /// replace-or-add that follows.
        /// </summary>
        protected int FindTag(TAGDATA tag)
        {
            for (int i = 0; i < m_listTagData.Count; i++)
            {
                if (tag.tagID == m_listTagData[i].tagID)//丢弃重复的数据                    
                {   
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Copies and clears in one locked step, so each buffered entry is returned by exactly one
        /// call, and an empty list comes back when nothing arrived since the last call.
        /// </summary>
        public List<TAGDATA> GetTagData()
        {
            List<TAGDATA> listTag = new List<TAGDATA>();
            m_mutex.WaitOne();
            listTag.AddRange(m_listTagData);
            m_listTagData.Clear();
            m_mutex.ReleaseMutex();
            return listTag;
        }
        /// <summary>
        /// Serial readers poll these addresses in list order and size their state from the list
        /// when their thread starts, so the list needs to be set before Start.
        /// </summary>
        public void SetReaderList(List<byte> listDeviceID)
        {
            m_mutex.WaitOne();
            m_listReaderID.Clear();
            m_listReaderID.AddRange(listDeviceID);
            m_mutex.ReleaseMutex();
        }

        protected abstract void Parse(byte[] buf, int len);
        /// <summary>
        /// Logs the address, then runs subscribers synchronously on the polling thread; with no
        /// subscribers only the log line is written.
        /// </summary>
        protected void DeviceOnLine(byte devID, object data)
        {
            Console.WriteLine("addr:{0},上线", devID);
            if (OnLineNotify != null)
                OnLineNotify(devID, data);
        }
        protected void DeviceOffLine(byte devID, object data)
        {
            Console.WriteLine("addr:{0},下线", devID);
            if (OffLineNotify != null)
                OffLineNotify(devID, data);
        }
    }
}
