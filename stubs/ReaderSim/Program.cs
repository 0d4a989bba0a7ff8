// Stand-in for the RFID reader hardware: one reader on a TCP link to the library's listener, or
// several readers on one RS-485 bus (the free end of a socat pty pair). See SimReader.cs.
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;

namespace ReaderSim
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 4 && args[0] == "tcp")
            {
                string[] strHostPort = args[1].Split(':');
                SimReader reader = new SimReader(args[2], byte.Parse(args[3]), args.Skip(4));
                using (TcpClient client = new TcpClient(strHostPort[0], int.Parse(strHostPort[1])))
                {
                    Console.WriteLine("reader {0} connected to {1}", reader.Address, args[1]);
                    SimReader.Serve(client.GetStream(), new[] { reader });
                }
                return 0;
            }
            if (args.Length >= 4 && args[0] == "rs485")
            {
                SimReader[] readers = args.Skip(3).Select(strReader => strReader.Split('='))
                    .Select(strParts => new SimReader(args[2], byte.Parse(strParts[0]),
                        strParts[1].Split(',', StringSplitOptions.RemoveEmptyEntries))).ToArray();
                using (SerialPort port = new SerialPort(args[1]))
                {
                    port.Open();
                    Console.WriteLine("readers {0} on {1}", string.Join(",", readers.Select(r => r.Address)), args[1]);
                    SimReader.Serve(port.BaseStream, readers);
                }
                return 0;
            }
            Console.WriteLine("usage: tcp HOST:PORT FORMAT ADDR TAG...");
            Console.WriteLine("       rs485 PATH FORMAT ADDR=TAG,TAG... [ADDR=TAG,...]");
            Console.WriteLine("FORMAT: 2, 2_Key, 5 or DualBand; TAG: ID[:v][:k][:wN][:sN]");
            return 1;
        }
    }
}
