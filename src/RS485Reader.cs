/*
 * Polls RS-485 receivers over one serial port and decodes their replies in several tag formats.
 * Start opens the port and starts ThreadProc, which sends a poll to each configured address in
 * turn, gathers the reply in m_recvBuf and passes a complete frame to the subclass's Parse.
 * ThreadProc also tracks per-address online state and raises the base class events. The concrete
 * classes override only Parse, differing in record layout and in whether a repeated tag ID
 * replaces or adds an entry.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Threading;


namespace RFIDLib
{
    public abstract class RS485Reader : RFIDReader
    {
        private SerialPort m_serialPort = new SerialPort();
        const int BUFLEN = 2048;
        private byte[] m_recvBuf = new byte[BUFLEN];

        /// <summary>
        /// strParam is "port,baud,parity": "3,9600,0" opens COM3 at 9600 baud with Parity.None,
        /// because the third field is cast to the Parity enumeration; a wrong field count,
        /// non-numeric text or a failed Open reaches the caller.
        /// </summary>
        public override void Start(string strParam)
        {
            try
            {
                string[] strParams = strParam.Split(',');
                if (strParams.Length != 3)
                    throw new Exception("参数格式错误!");
                m_serialPort.PortName = "COM" + strParams[0];
                m_serialPort.BaudRate = int.Parse(strParams[1]);
                m_serialPort.Parity = (Parity)int.Parse(strParams[2]);
                m_serialPort.Open();
                // Set only after Open succeeds, so a failed Start leaves the reader not running
                // and starts no thread.
                m_bRunning = true;
                Thread t = new Thread(new ThreadStart(ThreadProc));
                t.Start();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Only clears the flag; the polling thread sees it at its next check, leaves its loops and
        /// closes the port itself.
        /// </summary>
        public override void Stop()
        {
            m_bRunning = false;
        }

        private void ThreadProc()
        {
            // Poll template; byte 0 is overwritten with each reader's address, and the reply's
            // third byte must echo it.
            byte[] sndBuf = new byte[] { 0x01, 0x04, 0x01, 0x03 };

            // Sized once from the reader list; changing it with SetReaderList after Start can
            // overrun these arrays.
            int[] timeoutCount = new int[m_listReaderID.Count];
            bool[] bDevState = new bool[m_listReaderID.Count];
            for (int i = 0; i < bDevState.Length; i++ )
            {
                bDevState[i] = false;
            }
            while (m_bRunning)
            {
                const int PER_COUNT = 100;
                for (int j = 0; (j < m_listReaderID.Count) && m_bRunning; j++)
                {
                    sndBuf[0] = m_listReaderID[j];
                    m_serialPort.Write(sndBuf, 0, 4);
                    int nRevLength = 0;
                    // Up to 100 checks 100 ms apart, about ten seconds per address, ending early
                    // once a frame is parsed or a bad header is seen.
                    for (int i = 0; (i < PER_COUNT) && m_bRunning; i++)
                    {
                        int nRevCount = m_serialPort.BytesToRead;
                        if (nRevCount > 0)
                        {
                            // Keeps reads inside m_recvBuf: a backlog of BUFLEN or more drops what
                            // was gathered and restarts at offset 0, otherwise the read is cut to
                            // the free space, e.g. 2000 bytes held plus 100 waiting reads only 48.
                            if (nRevCount >= BUFLEN)
                            {
                                nRevLength = 0;
                                nRevCount = BUFLEN;
                            }
                            if (nRevLength + nRevCount >= BUFLEN)
                                nRevCount = BUFLEN - nRevLength;
                            int nRev = m_serialPort.Read(m_recvBuf, nRevLength, nRevCount);
                            nRevLength += nRev;
                            // A frame needs six bytes, the ff ff header and the polled address in
                            // byte 2, and is parsed only once it ends in ee ee; six or more bytes
                            // with a wrong header end the wait unparsed.
                            if ((nRevLength >= 6) && (m_recvBuf[0] == 0xff && m_recvBuf[1] == 0xff) && (m_recvBuf[2] == sndBuf[0]))
                            {
                                if (m_recvBuf[nRevLength - 1] == 0xee && m_recvBuf[nRevLength - 2] == 0xee)
                                {
                                    Parse(m_recvBuf, nRevLength);
                                    break;
                                }
                            }
                            else if (nRevLength >= 6)
                                break;

                        }
                        Thread.Sleep(100);
                    } //end for 

                    // Any received byte counts as an answer, even a rejected frame, so it resets
                    // the timeout and can bring the reader online.
                    if (nRevLength > 0)
                    {
                        timeoutCount[j] = 0;
                        if (!bDevState[j])
                        {
                            bDevState[j] = true;
                            DeviceOnLine(sndBuf[0], null);
                        }
                    }
                    else
                    {
                        // Each reader goes offline after 3 silent polls of its own in a row.
                        timeoutCount[j]++;
                        if (timeoutCount[j] >= 3)
                        {
                            if (bDevState[j])
                            {
                                bDevState[j] = false;
                                DeviceOffLine(sndBuf[0], null);
                            }
                        }
                    }
                }
            }
            if (m_serialPort.IsOpen)
                m_serialPort.Close();
        }



    }

    /// <summary>
    /// 2个字节模式无按键功能
    /// </summary>
    public class RS485Reader_2 : RS485Reader
    {
        /// <summary>
        /// Each record's ID is the low 7 bits of its first byte followed by the second byte, and
        /// the high bit flags low voltage. With four header and two trailer bytes, length 10 gives
        /// records at offsets 4 and 6, and 0x85 0x10 yields tag 0x0510 with bVoltLow set. Every
        /// record is appended, so a tag seen twice appears twice.
        /// </summary>
        protected override void Parse(byte[] recvBuf, int recvDataLen)
        {
            const int PER_LEN = 2;//单个标签数据的长度
            if (((recvDataLen - 6) % PER_LEN) != 0)
                return;
            for (int i = 4; (i < (recvDataLen - 3)) && m_bRunning; i += PER_LEN)
            {
                uint tagID = ((uint)recvBuf[i]) & 0x7f;
                tagID <<= 8;
                tagID |= recvBuf[i + 1];

                TAGDATA tagData = new TAGDATA();
                tagData.readerID = recvBuf[2];
                tagData.tagID = tagID;
                tagData.bVoltLow = ((recvBuf[i] & 0x80) == 0x80);
                tagData.time = DateTime.Now;
                m_mutex.WaitOne();
                m_listTagData.Add(tagData);
                m_mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// 2个字节模式带按键功能
    /// </summary>
    public class RS485Reader_2_Key : RS485Reader
    {
        /// <summary>
        /// As RS485Reader_2, but only the low 5 bits of the first byte belong to the ID and bit 6
        /// is the key flag: 0xC3 0x20 yields tag 0x0320 with bPressKey and bVoltLow set; bit 5 is
        /// not read.
        /// </summary>
        protected override void Parse(byte[] recvBuf, int recvDataLen)
        {
            if (((recvDataLen - 6) % 2) != 0)
                return;
            for (int i = 4; (i < (recvDataLen - 3)) && m_bRunning; i += 2)
            {
                uint tagID = ((uint)recvBuf[i]) & 0x1f;
                tagID <<= 8;
                tagID |= recvBuf[i + 1];

                TAGDATA tagData = new TAGDATA();
                tagData.readerID = recvBuf[2];
                tagData.tagID = tagID;
                tagData.bVoltLow = ((recvBuf[i] & 0x80) == 0x80);
                tagData.time = DateTime.Now;
                tagData.bPressKey = ((recvBuf[i] & 0x40) == 0x40);
                m_mutex.WaitOne();
                m_listTagData.Add(tagData);
                m_mutex.ReleaseMutex();
            }
        }

    }

    /// <summary>
    /// 5字节模式
    /// </summary>
    public class RS485Reader_5 : RS485Reader
    {
        /// <summary>
        /// Each 5-byte record is a type byte plus a big-endian 32-bit ID, kept only when the type's
        /// low 7 bits are 0x01. For length 16 the bound is 10, so records start at 4 and 9. A
        /// buffered ID is overwritten in place, keeping one entry per ID with the latest reader and
        /// time.
        /// </summary>
        protected override void Parse(byte[] recvBuf, int recvDataLen)
        {
            const int PER_LEN = 5;
            if ((((recvDataLen - 6) % PER_LEN) != 0))
                return;
            //   ff ff A0  05 XX XX XX XX CRC CRC EE EE
            //   0  1  2   3  45 67 89 10
            for (int i = 4; (i < (recvDataLen - 6)) && m_bRunning; i += PER_LEN)
            {
                if ((recvBuf[i] & 0x7f) == 0x01)
                {
                    uint tagID = recvBuf[i + 1];
                    tagID <<= 8;
                    tagID |= recvBuf[i + 2];
                    tagID <<= 8;
                    tagID |= recvBuf[i + 3];
                    tagID <<= 8;
                    tagID |= recvBuf[i + 4];

                    TAGDATA tagData = new TAGDATA();
                    tagData.readerID = recvBuf[2];
                    tagData.tagID = tagID;
                    tagData.bVoltLow = ((recvBuf[i] & 0x80) == 0x80);
                    tagData.time = DateTime.Now;
                    m_mutex.WaitOne();
                    int idx = FindTag(tagData);
                    if (idx >= 0)
                        m_listTagData[idx] = tagData;
                    else
                        m_listTagData.Add(tagData);
                    m_mutex.ReleaseMutex();
                }
            }
        }
    }

    /// <summary>
    /// 双频反向读卡器
    /// </summary>
    public class RS485Reader_DualBand : RS485Reader
    {
        /// <summary>
        /// Keeps only 5-byte records of type 0x05 (low 7 bits): byte 1 becomes wakeupSrcID, byte 2
        /// signalStrength and bytes 3-4 the ID, so 0x12 0x34 gives 0x1234; buffered IDs are
        /// replaced in place.
        /// </summary>
        protected override void Parse(byte[] recvBuf, int recvDataLen)
        {
            const int PER_LEN = 5;
            if ((((recvDataLen - 6) % PER_LEN) != 0))
                return;

            for (int i = 4; (i < (recvDataLen - 6)) && m_bRunning; i += PER_LEN)
            {
                if ((recvBuf[i] & 0x7f) != 0x05)
                    continue;
                uint tagID = recvBuf[i + 3];
                tagID <<= 8;
                tagID |= recvBuf[i + 4];

                TAGDATA tagData = new TAGDATA();
                tagData.readerID = recvBuf[2];
                tagData.wakeupSrcID = recvBuf[i + 1];
                tagData.signalStrength = recvBuf[i + 2];
                tagData.tagID = tagID;
                tagData.bVoltLow = ((recvBuf[i] & 0x80) == 0x80);
                tagData.time = DateTime.Now;
                m_mutex.WaitOne();
                int idx = FindTag(tagData);
                if (idx >= 0)
                    m_listTagData[idx] = tagData;
                else
                    m_listTagData.Add(tagData);
                m_mutex.ReleaseMutex();


            }
        }
    }
}
