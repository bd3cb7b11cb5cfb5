using System;
using System.IO.Ports;

namespace CommandMessenger
{
    /// <summary>
    /// Abstract connection that allows different transports to be handled in the same way.
    /// </summary>
    abstract class Connection : IDisposable
    {
        protected bool disposed = false;
        protected abstract void Dispose(Boolean disposing);
        
        public abstract int BytesToRead { get; }
        public abstract bool Connected { get; }
        public string PortName { get; protected set; }
        
        abstract public int ReadByte();
        abstract public void Write(byte[] data, int start, int count);

        public event EventHandler<EventArgs> DataReceived;

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public static string[] GetPortNames() {
            var comPorts = ComConnection.GetComPortNames();
            var tcpPorts = TcpConnection.GetTcpPortNames();
            // Combine both port lists
            string[] availablePorts = new string[comPorts.Length + tcpPorts.Length];
            Array.Copy(comPorts, availablePorts, comPorts.Length);
            // Serial names come first and TCP names follow, each list keeping its own order; if
            // either list is empty, the result is just the other one.
            Array.Copy(tcpPorts, 0, availablePorts, comPorts.Length, tcpPorts.Length);
            return availablePorts;
        }

        /// <summary>
        /// Static method which takes an address and opens the relevant connection transport.
        /// COMx -> COM
        /// aa.bb.cc.dd -> TCP
        /// </summary>
        /// <param name="address">COM port or IP address to open</param>
        /// <param name="timeoutMs">Timeout in milliseconds</param>
        /// <returns>Open connection</returns>
        public static Connection Open(String address, int timeoutMs = 1000) {
            // Only names that begin with "COM" open a serial link at 115200 baud; anything else is
            // treated as a TCP address on port 63030. A null address throws here.
            if (0 == address.IndexOf("COM")) {
                return OpenCom(address, 115200, timeoutMs);
            } else {
                return OpenTcp(address, 63030, timeoutMs);
            }
        }

        public static Connection OpenCom(string portName, int baudRate, int timeoutMs = 1000) {
            return new ComConnection(portName, baudRate, timeoutMs);
        }

        public static Connection OpenTcp(string address, int port, int timeoutMs = 1000)
        {
            return new TcpConnection(address, port, timeoutMs);
        }

        /// <summary>
        /// Close and Dispose are the same thing, so do not use a closed connection again.
        /// </summary>
        public void Close() {
            Dispose();
        }

        protected void FireDataReceivedEvent() {
            // With no listeners attached, nothing is raised.
            DataReceived?.Invoke(this, new EventArgs());
        }
    }
}
