// Stand-in for a hotel PMS at the other end of the FIAS link: listens on the given port of this
// machine, prints each record it receives, and sends each line typed on stdin as one record framed
// STX/ETX (for example "LS|DA261224|TI120000|" or "GI|RN101|G#1001|GNSmith|GFJohn|GLEN|GD261231|").
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PmsConsole
{
    public static class Program
    {
        private const char StartFrameChar = '\u0002';
        private const char EndFrameChar = '\u0003';

        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: PmsConsole PORT");
                return 2;
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"PMS listening on 127.0.0.1:{port}");
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                Console.WriteLine("Interface connected; type a record and press Enter to send it.");
                new Thread(() => Print(stream)) { IsBackground = true }.Start();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var record = Encoding.ASCII.GetBytes(StartFrameChar + line + EndFrameChar);
                    stream.Write(record, 0, record.Length);
                }
            }
            listener.Stop();
            return 0;
        }

        private static void Print(NetworkStream stream)
        {
            var received = new StringBuilder();
            var buffer = new byte[256];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                int end;
                while ((end = received.ToString().IndexOf(EndFrameChar)) >= 0)
                {
                    Console.WriteLine("received: " + received.ToString(0, end).TrimStart(StartFrameChar));
                    received.Remove(0, end + 1);
                }
            }
            Console.WriteLine("Interface disconnected; press Ctrl+D to end.");
        }
    }
}
