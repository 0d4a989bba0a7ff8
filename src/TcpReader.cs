/*
 * Runs a TCP server that networked receivers connect to, then polls each connected receiver on its
 * own thread. Start binds a listener and starts ListenerThreadProc, which accepts clients and
 * gives each a ClientThreadProc thread. That thread stores the peer IP in the thread-static
 * m_strReaderIP, asks the receiver for its address with ReadAddr, discards one reply, then loops
 * sending polls, passing complete frames to Parse and raising online/offline events with the IP as
 * data. All client threads share the base class buffer and mutex; Stop ends the loops through
 * m_bRunning.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RFIDLib
{
    public abstract class TcpReader:RFIDReader
    {
        // One value per client thread: each reader's thread sets it and its Parse reads it.
        [ThreadStatic]
        protected static string m_strReaderIP;

        public override void Start(string strParam)
        {
            try
            {
                string[] strParams = strParam.Split(',');
                if (strParams.Length != 2)
                    throw new Exception("参数格式错误!");
                string strServer = strParams[0];
                if (strServer == "." || strServer.Length == 0)
                {
                    //自动查找本机IP地址
                    IPHostEntry IPHost = Dns.GetHostEntry(Dns.GetHostName());
                    for (int i = 0; i < IPHost.AddressList.Length; i++)
                    {
                        strServer = IPHost.AddressList[i].ToString();
                        String[] ipDomain = strServer.Split('.');
                        if (ipDomain.Length == 4)
                            break;
                    }
                }

                IPAddress address = IPAddress.Parse(strServer);
                int port = int.Parse(strParams[1]);
                TcpListener listener = new TcpListener(address, port);
                // Allows up to 5 pending connections.
                listener.Start(5);
                m_bRunning = true;
                Thread t = new Thread(new ParameterizedThreadStart(this.ListenerThreadProc));
                t.Start(listener);
            }
            catch
            {
                throw;
            }
        }

        public override void Stop()
        {
            m_bRunning = false;
        }



        /// <summary>
        /// Each accepted reader gets its own thread, with its own m_strReaderIP; all readers share
        /// the tag buffer.
        /// </summary>
        private void ListenerThreadProc(object obj)
        {
            TcpListener listener = obj as TcpListener;
            Console.WriteLine("ListenerThreadProc start...");
            // Pending is checked every 50 ms instead of blocking in AcceptTcpClient, so Stop is
            // noticed within about one sleep.
            while (m_bRunning)
            {
                while (m_bRunning && listener.Pending())
                {
                    try
                    {
                        TcpClient tcpClient = listener.AcceptTcpClient();
                        Thread tcpClientThread = new Thread(new ParameterizedThreadStart(this.ClientThreadProc));
                        tcpClientThread.Start(tcpClient);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
                Thread.Sleep(50);
            }
            Console.WriteLine("ListenerThreadProc stop...");
            // Only the listener is closed here; each client thread closes its own socket when its
            // loop ends.
            listener.Stop();
            listener.Server.Close();
        }

        private void ClientThreadProc(object obj)
        {
            TcpClient tcpClient = obj as TcpClient;
            // For an IPv4 peer the text is "a.b.c.d:port", so the part before the first colon is
            // the address.
            string strClientEndPoint = tcpClient.Client.RemoteEndPoint.ToString(); //包含IP和端口号
            string[] strAddressAndPort = strClientEndPoint.Split(':');
            string strIP = strAddressAndPort[0];
            // Set on this client's thread, so tags parsed here take this reader's IP.
            m_strReaderIP = strIP;
            // 0 is ReadAddr's failure value, so a receiver with address 0 is dropped like one that
            // never answered.
            byte devID = ReadAddr(tcpClient);
            if (devID == 0)
            {
                Console.WriteLine("read addr fail!!");
                tcpClient.Client.Close();
                return;
            }
            byte[] sndBuf = new byte[] { 0x00, 0x04, 0x01, 0x03 };
            sndBuf[0] = devID;

            //先清空缓存区的数据
            const int BUFLEN = 2048;
            Byte[] recvBuf = new Byte[BUFLEN];
            int revLength = 0;
            // One poll is sent and its reply read for up to 20 × 50 ms but never parsed, so stale
            // bytes do not reach Parse; errors here are ignored and polling starts anyway.
            try
            {
                NetworkStream stream = tcpClient.GetStream();
                stream.Write(sndBuf, 0, 4);
                revLength = 0;
                Thread.Sleep(50);

                for (int i = 0; i < 20 && m_bRunning; i++)
                {
                    int nRecv = tcpClient.Available;
                    if (nRecv > 0)
                    {
                        int nRead = stream.Read(recvBuf, revLength, nRecv);
                        revLength += nRead;
                        // Stops once six bytes show a wrong header or the data ends in ee ee.
                        if (revLength >= 6 && (recvBuf[0] != 0xff || recvBuf[1] != 0xff || recvBuf[2] != devID
                            || recvBuf[revLength - 2] == 0xee && recvBuf[revLength - 1] == 0xee))
                            break;
                    }
                    Thread.Sleep(50);
                }
            }
            catch
            {

            }


            //开始周期性读取
            int timeoutCount = 0;
            bool bOnline = false;
            int readTimes = 0;
            // Each cycle sends a poll, waits 50 ms, then checks up to 100 times at 50 ms, about
            // five seconds, for a full frame before polling again.
            while (m_bRunning)
            {
                try
                {
                    NetworkStream stream = tcpClient.GetStream();
                    stream.Write(sndBuf, 0, 4);
                    revLength = 0;
                    Thread.Sleep(50);

                    for (int i = 0; i < 100 && m_bRunning; i++)
                    {
                        int nRecv = tcpClient.Available;
                        if (nRecv > 0)//read all data
                        {
                            // Same bounding as the serial reader: a backlog of BUFLEN or more
                            // restarts at offset 0, otherwise the read is cut to the space left.
                            if (nRecv >= BUFLEN)//bad data
                            {
                                revLength = 0;
                                nRecv = BUFLEN;
                            }
                            if (revLength + nRecv >= BUFLEN)
                                nRecv = BUFLEN - revLength;
                            int nRead = stream.Read(recvBuf, revLength, nRecv);
                            revLength += nRead;
                            if (revLength >= 6)
                            {
                                // A wrong header ends this cycle unparsed, but the bytes still
                                // count as a reply below.
                                if (recvBuf[0] != 0xff || recvBuf[1] != 0xff || recvBuf[2] != devID)
                                    break;
                                if (recvBuf[revLength - 2] == 0xee && recvBuf[revLength - 1] == 0xee)//IOBuff内无数据或最后两字节不等于0xeeee，说明数据没读完
                                {
                                    Parse(recvBuf,revLength);
                                    break;
                                }
                            }
                        }
                        Thread.Sleep(50);
                    }

                    if (revLength > 0)
                    {
                        timeoutCount = 0;
                        if (!bOnline)
                        {
                            bOnline = true;
                            DeviceOnLine(devID, strIP);
                        }
                        readTimes++;
                        // Every 20th answered poll raises the online event again with no state
                        // change; a reader answering from the start triggers it at polls 1, 20, 40
                        // and so on.
                        if ((readTimes % 20) == 0)
                        {
                            bOnline = true;
                            DeviceOnLine(devID, strIP);
                        }
                    }
                    else
                    {
                        // After three empty cycles in a row the reader is reported offline once;
                        // further empty cycles raise nothing until it answers again.
                        timeoutCount++;
                        if (timeoutCount >= 3)
                        {
                            if (bOnline)
                            {
                                bOnline = false;
                                DeviceOffLine(devID, strIP);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any stream error ends polling of this reader for good; the socket is then
                    // closed below.
                    Console.WriteLine(e);
                    break;
                }
            }
            tcpClient.Client.Close();
            // Offline is reported on a socket error while running for a reader still on line;
            // after Stop no event is sent.
            if (m_bRunning && bOnline)
                DeviceOffLine(devID, strIP);
        }

        //通过广播方式读取连接上来的接收机的地址换索引
        private byte ReadAddr(TcpClient tcpClient)
        {
            // Sends the address query and waits up to 100 × 50 ms, about five seconds, for a reply
            // shaped ff ff ID ee ee; returns ID, or 0 on a write or read error, a timeout or Stop.
            byte devID = 0;
            byte[] sndBuf = new byte[] { 0xff, 0xff, 0x08, 0xee, 0xee };
            NetworkStream stream;
            try
            {
                stream = tcpClient.GetStream();
                stream.Write(sndBuf, 0, 5);
            }
            catch (Exception expt)
            {
                Console.WriteLine(expt.Message);
                return 0;
            }
            for (int i = 0; i < 100 && m_bRunning; i++)
            {
                int nRecv = tcpClient.Available;
                if (nRecv >= 5)
                {
                    // Sized to the available bytes so one read takes them all; a chunk not shaped
                    // like the reply is dropped and waiting continues.
                    Byte[] recvBuf = new Byte[nRecv];
                    try
                    {
                        int nRead = stream.Read(recvBuf, 0, nRecv);
                        if (nRead >= 5 && recvBuf[0] == 0xff && recvBuf[1] == 0xff && recvBuf[3] == 0xee && recvBuf[4] == 0xee)
                        {
                            devID = recvBuf[2];
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        return 0;
                    }
                }
                Thread.Sleep(50);
            }
            return devID;
        }
    }


    /// <summary>
    /// 2字节模式无按键功能
    /// </summary>
    public class TcpReader_2 : TcpReader
    {
        /// <summary>
        /// Decodes like RS485Reader_2 but stamps each tag with the connection's IP, prints its ID,
        /// and replaces an entry already buffered for that ID instead of appending.
        /// </summary>
        protected override void Parse(byte[] recvBuf, int revLength)
        {
            const int PER_LEN = 2;//单个标签数据的长度
            if (((revLength - 6) % PER_LEN) != 0)
                return;
            for (int i = 4; (i < (revLength - 3)) && m_bRunning; i += PER_LEN)
            {
                uint tagID = ((uint)recvBuf[i]) & 0x7f;
                tagID <<= 8;
                tagID |= recvBuf[i + 1];

                TAGDATA tagData = new TAGDATA();
                tagData.readerID = recvBuf[2];
                tagData.tagID = tagID;
                tagData.bVoltLow = ((recvBuf[i] & 0x80) == 0x80);
                tagData.time = DateTime.Now;
                tagData.strReaderIP = m_strReaderIP;
                Console.WriteLine(tagID);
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

    /// <summary>
    /// 2字节带按键功能
    /// </summary>
    public class TcpReader_2_Key : TcpReader
    {
        /// <summary>
        /// Decodes like RS485Reader_2_Key plus the connection's IP; every record is appended, so
        /// repeated IDs stay as separate entries.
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
                tagData.strReaderIP = m_strReaderIP;

                m_mutex.WaitOne();
                m_listTagData.Add(tagData);
                m_mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// 5字节模式
    /// </summary>
    public class TcpReader_5 : TcpReader
    {
        /// <summary>
        /// Same type 0x01 decoding and in-place replacement as RS485Reader_5, plus the connection's
        /// IP; each kept ID is printed to the console.
        /// </summary>
        protected override void Parse(byte[] recvBuf, int revLength)
        {
            const int PER_LEN = 5;
            if (((revLength - 6) % PER_LEN) != 0)
                return;
            //   ff ff A0  05 XX XX XX XX CRC CRC EE EE
            //   0  1  2   3  45 67 89 10
            for (int i = 4; (i < (revLength - 6)) && m_bRunning; i += PER_LEN)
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
                    tagData.strReaderIP = m_strReaderIP;
                    Console.WriteLine(tagID);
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
    public class TcpReader_DualBand : TcpReader
    {
        /// <summary>
        /// Same type 0x05 decoding as RS485Reader_DualBand, plus the connection's IP; buffered IDs
        /// are replaced in place.
        /// </summary>
        protected override void Parse(byte[] recvBuf, int recvDataLen)
        {
            const int PER_LEN = 5;
            if (((recvDataLen - 6) % PER_LEN) != 0)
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
                tagData.strReaderIP = m_strReaderIP;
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
