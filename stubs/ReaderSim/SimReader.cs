// Stand-in for the RFID reader hardware: each SimReader answers the library's address query and
// polls with frames built from the tags it is given, as a reader on a TCP link or an RS-485 bus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ReaderSim
{
    public class SimReader
    {
        public byte Address;
        private byte[] m_frame;

        /// <summary>
        /// strFormat is a reader class suffix (2, 2_Key, 5, DualBand); a tag is "ID" with optional
        /// flags after colons: v low battery, k key pressed, wN wake-up source, sN signal strength.
        /// </summary>
        public SimReader(string strFormat, byte address, IEnumerable<string> tags)
        {
            Address = address;
            List<byte> frame = new List<byte> { 0xff, 0xff, address, 0 };
            foreach (string strTag in tags)
            {
                frame.AddRange(Record(strFormat, strTag));
                frame[3]++;
            }
            frame.Add(0xee);
            frame.Add(0xee);
            m_frame = frame.ToArray();
        }

        private static byte[] Record(string strFormat, string strTag)
        {
            string[] strParts = strTag.Split(':');
            uint id = uint.Parse(strParts[0]);
            uint volt = 0, key = 0;
            byte wakeup = 0, signal = 0;
            foreach (string strFlag in strParts.Skip(1))
            {
                if (strFlag == "v")
                    volt = 0x80;
                else if (strFlag == "k")
                    key = 0x40;
                else if (strFlag[0] == 'w')
                    wakeup = byte.Parse(strFlag.Substring(1));
                else if (strFlag[0] == 's')
                    signal = byte.Parse(strFlag.Substring(1));
                else
                    throw new FormatException("unknown tag flag: " + strFlag);
            }
            switch (strFormat)
            {
                case "2":
                    return new byte[] { (byte)(volt | ((id >> 8) & 0x7f)), (byte)id };
                case "2_Key":
                    return new byte[] { (byte)(volt | key | ((id >> 8) & 0x1f)), (byte)id };
                case "5":
                    return new byte[] { (byte)(volt | 0x01), (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id };
                case "DualBand":
                    return new byte[] { (byte)(volt | 0x05), wakeup, signal, (byte)(id >> 8), (byte)id };
            }
            throw new FormatException("unknown format: " + strFormat);
        }

        /// <summary>
        /// Answers what is read from the stream until it ends or fails: the address query
        /// ff ff 08 ee ee with ff ff ADDR ee ee from each reader, and a poll ADDR 04 01 03 with
        /// that reader's frame; a poll for an address no reader has gets no answer.
        /// </summary>
        public static void Serve(Stream stream, IList<SimReader> readers)
        {
            List<byte> buf = new List<byte>();
            byte[] chunk = new byte[256];
            try
            {
                int n;
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buf.AddRange(chunk.Take(n));
                    while (buf.Count >= 4)
                    {
                        if (buf[0] == 0xff && buf[1] == 0xff)
                        {
                            if (buf.Count < 5)
                                break;
                            if (buf[2] != 0x08 || buf[3] != 0xee || buf[4] != 0xee)
                            {
                                buf.RemoveAt(0);
                                continue;
                            }
                            foreach (SimReader reader in readers)
                                stream.Write(new byte[] { 0xff, 0xff, reader.Address, 0xee, 0xee }, 0, 5);
                            buf.RemoveRange(0, 5);
                        }
                        else if (buf[1] == 0x04 && buf[2] == 0x01 && buf[3] == 0x03)
                        {
                            foreach (SimReader reader in readers.Where(r => r.Address == buf[0]))
                                stream.Write(reader.m_frame, 0, reader.m_frame.Length);
                            buf.RemoveRange(0, 4);
                        }
                        else
                            buf.RemoveAt(0);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The peer or the bus went away.
            }
        }
    }
}
