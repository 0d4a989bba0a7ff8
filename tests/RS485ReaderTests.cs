using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ReaderSim;
using Xunit;

namespace RFIDLib.Tests
{
    public class RS485ReaderTests : IDisposable
    {
        /// <summary>
        /// Shared by every instance; Interlocked.Increment gives each OpenBus its own number,
        /// starting at 101, so no two tests reuse a link name.
        /// </summary>
        private static int s_portNumber = 100;
        private RFIDReader m_reader;
        private Process m_socat;
        private SerialPort m_bus;

        public void Dispose()
        {
            // The reader closes its port before the cable goes, so its polling thread never
            // writes to a dead pty.
            m_reader?.Stop();
            Thread.Sleep(500);
            m_socat?.Kill();
            m_socat?.WaitForExit();
            m_bus?.Close();
        }

        // Opens a pty pair COMn and busN in the working directory; returns n, with busN as m_bus.
        private int OpenBus()
        {
            int n = Interlocked.Increment(ref s_portNumber);
            // Removes links left over from an earlier run; File.Delete does nothing when the file
            // is absent.
            File.Delete("COM" + n);
            File.Delete("bus" + n);
            // rawer puts both ptys in raw mode with no echo, so frame bytes pass unchanged; link=
            // makes the COMn and busN names in the working directory.
            m_socat = Process.Start("socat", $"pty,rawer,link=COM{n} pty,rawer,link=bus{n}");
            // socat makes the links only after it has started, so this waits up to 5 s for both.
            Assert.True(SpinWait.SpinUntil(() => File.Exists("COM" + n) && File.Exists("bus" + n), 5000));
            m_bus = new SerialPort("bus" + n);
            m_bus.Open();
            return n;
        }

        /// <summary>
        /// Numbers are chosen to fill each format's ID field: 30000 fits the 15 bits of format 2
        /// (at most 32767), 7000 fits the 13 bits of 2_Key (at most 8191), and 4000000000 needs all
        /// 32 bits of format 5, which is why tagID is a long.
        /// </summary>
        [Theory]
        [InlineData("RS485Reader_2", "2", "30000:v", 30000, true, false, 0, 0, false)]
        [InlineData("RS485Reader_2_Key", "2_Key", "7000:v:k", 7000, true, true, 0, 0, false)]
        [InlineData("RS485Reader_5", "5", "4000000000:v", 4000000000, true, false, 0, 0, true)]
        [InlineData("RS485Reader_DualBand", "DualBand", "4660:v:w3:s90", 4660, true, false, 3, 90, true)]
        public void PollsEachReaderOnTheBus(string strClass, string strFormat, string strTag, long tagID,
            bool bVoltLow, bool bPressKey, int wakeupSrcID, int signalStrength, bool bLatestOnly)
        {
            int n = OpenBus();
            // Reader 2 always carries tag 5 in the same format, so tags from the two addresses can
            // be told apart.
            SimReader[] sims = { new SimReader(strFormat, 1, new[] { strTag }), new SimReader(strFormat, 2, new[] { "5" }) };
            // A background thread cannot keep the test process alive while it is blocked in Read.
            new Thread(() => SimReader.Serve(m_bus.BaseStream, sims)) { IsBackground = true }.Start();

            ConcurrentQueue<string> online = new ConcurrentQueue<string>();
            m_reader = RFIDReaderFactory.GetRfidReader(strClass);
            // A null data string is logged as "null"; the expected "1,null" shows that RS-485
            // notices carry no data, whereas the TCP notices carry the peer IP.
            m_reader.OnLineNotify += (devID, data) => online.Enqueue(devID + "," + (data ?? "null"));
            m_reader.SetReaderList(new List<byte> { 1, 2 });
            m_reader.Start(n + ",9600,0");
            // After both addresses are on line, 500 ms allows further polls, and the 300 ms after
            // Stop lets the last replies be stored before GetTagData.
            Assert.True(SpinWait.SpinUntil(() => online.Count == 2, 10000));
            Thread.Sleep(500);
            m_reader.Stop();
            Thread.Sleep(300);

            // The notices are expected in list order: address 1, then 2.
            Assert.Equal(new[] { "1,null", "2,null" }, online);
            List<TAGDATA> listTag = m_reader.GetTagData();
            List<TAGDATA> listFirst = listTag.Where(tag => tag.readerID == 1).ToList();
            // Every tag from address 1 must decode to the expected fields, and RS-485 tags have no
            // reader IP.
            Assert.All(listFirst, tag => Assert.Equal(((uint)tagID, bVoltLow, bPressKey, wakeupSrcID, signalStrength, (string)null),
                (tag.tagID, tag.bVoltLow, tag.bPressKey, (int)tag.wakeupSrcID, (int)tag.signalStrength, tag.strReaderIP)));
            // Every tag that did not come from address 1 must be tag 5 from address 2.
            Assert.All(listTag.Except(listFirst), tag => Assert.Equal((2, 5u), (tag.readerID, tag.tagID)));
            Assert.Contains(listTag, tag => tag.readerID == 2);
            // _2 and _2_Key keep every reading; _5 and _DualBand the latest per tag ID.
            Assert.Equal(bLatestOnly, listFirst.Count == 1);
        }

        [Fact]
        public void ParsesAReplyThatArrivesInPieces()
        {
            int n = OpenBus();
            new Thread(() =>
            {
                // Each poll gets its frame in two writes, the first shorter than six bytes.
                byte[] frame = { 0xff, 0xff, 1, 1, 0x01, 0, 0, 1, 2, 0xee, 0xee };
                // Each Read ends one poll, and each poll gets one full frame in reply.
                byte[] poll = new byte[4];
                try
                {
                    while (m_bus.BaseStream.Read(poll, 0, 4) > 0)
                    {
                        // Three bytes, a 150 ms gap, then the remaining eight, so the library must
                        // keep the partial reply and join the two pieces.
                        m_bus.BaseStream.Write(frame, 0, 3);
                        Thread.Sleep(150);
                        m_bus.BaseStream.Write(frame, 3, frame.Length - 3);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();

            m_reader = RFIDReaderFactory.GetRfidReader("RS485Reader_5");
            m_reader.SetReaderList(new List<byte> { 1 });
            m_reader.Start(n + ",9600,0");
            // The ID bytes 00 00 01 02 decode to 0x102 = 258.
            Assert.True(SpinWait.SpinUntil(() => m_reader.GetTagData().Any(tag => tag.tagID == 258), 5000));
        }

        [Fact]
        public void ReportsASilentReaderOffLineWhileAnotherAnswers()
        {
            int n = OpenBus();
            SimReader[] sims = { new SimReader("5", 1, new[] { "258" }), new SimReader("5", 2, new[] { "300" }) };
            new Thread(() => SimReader.Serve(m_bus.BaseStream, sims)) { IsBackground = true }.Start();

            ConcurrentQueue<byte> online = new ConcurrentQueue<byte>();
            ConcurrentQueue<byte> offline = new ConcurrentQueue<byte>();
            m_reader = RFIDReaderFactory.GetRfidReader("RS485Reader_5");
            m_reader.OnLineNotify += (devID, data) => online.Enqueue(devID);
            m_reader.OffLineNotify += (devID, data) => offline.Enqueue(devID);
            m_reader.SetReaderList(new List<byte> { 1, 2 });
            m_reader.Start(n + ",9600,0");
            Assert.True(SpinWait.SpinUntil(() => online.Count == 2, 10000));
            // Reader 2 falls silent: three polls of about 10 s each go unanswered.
            sims[1].Address = 9;
            // The 45 s limit covers about 30 s of unanswered polls, with some margin.
            Assert.True(SpinWait.SpinUntil(() => !offline.IsEmpty, 45000));
            // Only address 2 goes off line; address 1 keeps answering throughout.
            Assert.Equal(new byte[] { 2 }, offline);
        }
    }
}
