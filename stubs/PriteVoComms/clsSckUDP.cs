// Stand-in for the network adapter maker's UDP socket class (PriteVoComms.clsSckUDP), which no
// package registry serves. A plain UDP socket: Bind, SendTo, and a background receive that raises
// DataArrival once per datagram and SocketError when the socket fails.
using System;
using System.Net;
using System.Net.Sockets;

namespace PriteVoComms
{
    public class clsSckUDP
    {
        public delegate void DataArrivalEventHandler(int length, byte[] dat);
        public delegate void SocketErrorEventHandler(Exception err);

        public event DataArrivalEventHandler DataArrival;
        public event SocketErrorEventHandler SocketError;

        private UdpClient _client;

        /// <summary>Binds to ip:port (port 0 takes any free port) and starts receiving.</summary>
        public void Bind(IPAddress ip, int port)
        {
            _client = new UdpClient(new IPEndPoint(ip, port)) { EnableBroadcast = true };
            _client.BeginReceive(OnReceive, null);
        }

        public void SendTo(byte[] data, IPEndPoint ep)
        {
            try
            {
                _client.Send(data, data.Length, ep);
            }
            catch (Exception ex)
            {
                SocketError?.Invoke(ex);
            }
        }

        private void OnReceive(IAsyncResult ar)
        {
            byte[] dat;
            try
            {
                IPEndPoint from = null;
                dat = _client.EndReceive(ar, ref from);
                _client.BeginReceive(OnReceive, null);
            }
            catch (Exception ex)
            {
                SocketError?.Invoke(ex);
                return;
            }
            DataArrival?.Invoke(dat.Length, dat);
        }
    }
}
