using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ReaderSim;
using Xunit;

namespace RFIDLib.Tests
{
    public class TcpReaderTests : IDisposable
    {
        private RFIDReader m_reader;
        private int m_port;
        private ConcurrentQueue<string> m_online = new ConcurrentQueue<string>();
        private ConcurrentQueue<string> m_offline = new ConcurrentQueue<string>();

        // Starts the named reader listening on a free loopback port, recording its notifications.
        private void Start(string strClass)
        {
            // Port 0 lets the system choose a free port; the probe is stopped at once so the
            // library can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            m_port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_reader = RFIDReaderFactory.GetRfidReader(strClass);
            m_reader.OnLineNotify += (devID, data) => m_online.Enqueue(devID + "," + data);
            m_reader.OffLineNotify += (devID, data) => m_offline.Enqueue(devID + "," + data);
            m_reader.Start("127.0.0.1," + m_port);
        }

        // Connects a stand-in reader from a loopback address and waits until the library reports
        // it on line.
        private TcpClient ConnectOnLine(SimReader sim, string strLocalIP = "127.0.0.1")
        {
            // The count is taken before connecting, so the wait below is for this client's notice
            // alone.
            int nOnline = m_online.Count;
            TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(strLocalIP), 0));
            client.Connect("127.0.0.1", m_port);
            new Thread(() => SimReader.Serve(client.GetStream(), new[] { sim })) { IsBackground = true }.Start();
            // Returns only after the library has taken the reply to its address query.
            Assert.True(SpinWait.SpinUntil(() => m_online.Count > nOnline, 10000));
            return client;
        }

        public void Dispose()
        {
            m_reader?.Stop();
        }

        [Fact]
        public void CollectsTagsThenStops()
        {
            Start("TcpReader_5");
            using TcpClient client = ConnectOnLine(new SimReader("5", 5, new[] { "258", "259:v" }));
            m_reader.Stop();
            Thread.Sleep(300);

            // The on-line data is the IP the reader connected from.
            Assert.Equal("5,127.0.0.1", m_online.First());
            List<TAGDATA> listTag = m_reader.GetTagData().OrderBy(tag => tag.tagID).ToList();
            Assert.Equal(new uint[] { 258, 259 }, listTag.Select(tag => tag.tagID));
            Assert.Equal(new[] { false, true }, listTag.Select(tag => tag.bVoltLow));
            Assert.All(listTag, tag => Assert.Equal((5, "127.0.0.1"), (tag.readerID, tag.strReaderIP)));
            // The first call returned the tags, so a second call has nothing left to give.
            Assert.Empty(m_reader.GetTagData());
            // After Stop, nothing listens on the port, so the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", m_port));
        }

        [Fact]
        public void StampsTagsWithTheIPOfTheReaderThatSentThem()
        {
            Start("TcpReader_5");
            using TcpClient first = ConnectOnLine(new SimReader("5", 5, new[] { "258" }));
            using TcpClient second = ConnectOnLine(new SimReader("5", 6, new[] { "300" }), "127.0.0.2");
            Thread.Sleep(500);
            m_reader.Stop();
            Thread.Sleep(300);

            Assert.Equal(new[] { (5, "127.0.0.1"), (6, "127.0.0.2") },
                m_reader.GetTagData().OrderBy(tag => tag.readerID).Select(tag => ((int)tag.readerID, tag.strReaderIP)));
        }

        /// <summary>
        /// Format 5 is covered by CollectsTagsThenStops. For 7000:v:k, 7000 = 0x1B58, so the 2_Key
        /// record is 0x80|0x40|0x1B = 0xDB, then 0x58. Unlike its RS-485 counterpart, TcpReader_2
        /// keeps only the latest reading here.
        /// </summary>
        [Theory]
        [InlineData("TcpReader_2", "2", "30000:v", 30000, true, false, 0, 0, true)]
        [InlineData("TcpReader_2_Key", "2_Key", "7000:v:k", 7000, true, true, 0, 0, false)]
        [InlineData("TcpReader_DualBand", "DualBand", "4660:v:w3:s90", 4660, true, false, 3, 90, true)]
        public void DecodesEachFormat(string strClass, string strFormat, string strTag, int tagID,
            bool bVoltLow, bool bPressKey, int wakeupSrcID, int signalStrength, bool bLatestOnly)
        {
            Start(strClass);
            using TcpClient client = ConnectOnLine(new SimReader(strFormat, 7, new[] { strTag }));
            Thread.Sleep(500);
            m_reader.Stop();
            Thread.Sleep(300);

            List<TAGDATA> listTag = m_reader.GetTagData();
            Assert.All(listTag, tag => Assert.Equal((7, (uint)tagID, bVoltLow, bPressKey, wakeupSrcID, signalStrength),
                (tag.readerID, tag.tagID, tag.bVoltLow, tag.bPressKey, (int)tag.wakeupSrcID, (int)tag.signalStrength)));
            // _2_Key keeps every reading; the others keep the latest per tag ID.
            Assert.Equal(bLatestOnly, listTag.Count == 1);
        }

        [Fact]
        public void ReportsOffLineWhenTheConnectionCloses()
        {
            Start("TcpReader_5");
            TcpClient client = ConnectOnLine(new SimReader("5", 5, new[] { "258" }));
            client.Close();
            // Closing the client ends the connection, and the off-line notice may take up to 20 s.
            Assert.True(SpinWait.SpinUntil(() => !m_offline.IsEmpty, 20000));
            Assert.Equal("5,127.0.0.1", m_offline.First());
        }

        [Fact]
        public void DropsAReaderThatGivesNoAddress()
        {
            Start("TcpReader_5");
            using TcpClient client = new TcpClient("127.0.0.1", m_port);
            // Keeps the test from hanging if the library never closes the connection.
            client.ReceiveTimeout = 15000;
            NetworkStream stream = client.GetStream();
            byte[] buf = new byte[16];
            int nRead = stream.Read(buf, 0, buf.Length);
            // The library sends the address query ff ff 08 ee ee first; this client never answers
            // it.
            Assert.Equal(new byte[] { 0xff, 0xff, 0x08, 0xee, 0xee }, buf.Take(nRead));
            // A Read that returns 0 means the library closed the connection because no address
            // came back.
            Assert.Equal(0, stream.Read(buf, 0, buf.Length));
            // A client that never gave its address was never reported on line.
            Assert.Empty(m_online);
        }
    }
}
