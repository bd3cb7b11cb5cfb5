// Stand-in for the laser controller behind its network adapter, run on this machine. It listens
// on TCP <address>:63030 and sends back every byte it receives, which answers the separator
// handshake and returns each command as its own reply. It answers the adapter search on UDP
// <address>:50001 in the format that the PriteVoComms stand-in (clsSEC) parses, naming its MAC
// and <address>. Start: mono LaserDevice.exe [address], address 127.0.0.1 by default.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LaserDevice
{
    public class LaserDevice
    {
        public const int TcpPort = 63030;
        public const int SearchPort = 50001;
        public const string Mac = "02:00:00:00:00:01";

        private readonly TcpListener _listener;
        private readonly UdpClient _search;
        private readonly IPAddress _address;

        public LaserDevice(IPAddress address)
        {
            _address = address;
            _listener = new TcpListener(address, TcpPort);
            _search = new UdpClient(new IPEndPoint(address, SearchPort));
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            new Thread(SearchLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => Echo(client)) { IsBackground = true }.Start();
            }
        }

        private static void Echo(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var buffer = new byte[4096];
                int count;
                try
                {
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, count);
                    }
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        }

        private void SearchLoop()
        {
            byte[] reply = Encoding.ASCII.GetBytes("PVSEARCHOK" + "PW;MC=" + Mac + ";LI=" + _address);
            while (true)
            {
                IPEndPoint from = null;
                byte[] request = _search.Receive(ref from);
                if (Encoding.ASCII.GetString(request).StartsWith("PVSEARCH", StringComparison.Ordinal))
                {
                    _search.Send(reply, reply.Length, from);
                }
            }
        }

        public static void Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            new LaserDevice(address).Start();
            Console.WriteLine("Laser controller stand-in on {0}: TCP {1}, search UDP {2}. Ctrl+C stops it.", address, TcpPort, SearchPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
