using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CommandMessenger
{
    /// <summary>
    /// Connection over TCP. TcpClient has no data-arrival event, so a delegate started with
    /// BeginInvoke polls for data on a thread-pool thread.
    /// </summary>
    class TcpConnection: Connection
    {
        private TcpClient Client;
        private NetworkStream Strm;

        // delegate used to run the data poll loop asynchronously
        private delegate void PollDataAvailDelegate();
        private PollDataAvailDelegate PollDataAvailCaller;
        private IAsyncResult PollDataAvailResult;
        /// <summary>
        /// Sole stop signal for the poll loop; Dispose sets it and then waits for the loop to
        /// finish.
        /// </summary>
        private bool EndThread = false;

        protected override void Dispose(bool disposing)
        {
            if (disposed)
                return;
            // Spins until the poll loop has returned, so Client is not closed while the loop is
            // still reading Strm.DataAvailable.
            EndThread = true;
            do
            {
                // we wait until the pollstart ended
            } while (!PollDataAvailResult.IsCompleted);
            Client.Close();
            disposed = true;
        }

        #region Constructor

        /// <summary>
        ///     Initializes a new instance of <see cref="TcpConnection" /> class.
        /// </summary>
        /// <param name="addr"> address to connect to</param>
        /// <param name="port">tcp port to use, Default is 63030 </param>
        /// <param name="timeoutMs">Receive and transmit timeout in milliseconds</param>
        public TcpConnection(string addr, int port = 63030, int timeoutMs = 1000)
        {
            Client = new TcpClient();

            // this is for method started to test if there are new data. MSND or EDN are not on Parser so we poll.
            PollDataAvailCaller = new PollDataAvailDelegate(PollDataAvail);

            // connect asynchronously so that the connect attempt can time out
           
            IAsyncResult asyncResult = Client.BeginConnect(IPAddress.Parse(addr), port, null, null);
            WaitHandle waitHandle = asyncResult.AsyncWaitHandle;

            try
            {
                // Bounds the connect attempt to timeoutMs. EndConnect rethrows any error from the
                // connect itself.
                if (!asyncResult.AsyncWaitHandle.WaitOne(timeoutMs, false))
                {
                    Client.Close();
                    throw new TimeoutException("Attept to connect to " + addr + "failed; operation timed out.");
                }

                Client.EndConnect(asyncResult);
            }
            finally
            {
                // Closed on every path, including the timeout throw.
                waitHandle.Close();
            }
            if (!Connected) throw new IOException("Attept to connect to " + addr + "failed.");
            // Disables Nagle batching so short commands go out immediately.
            Client.NoDelay = true;
            Client.ReceiveTimeout = Client.SendTimeout = timeoutMs;
            Strm = Client.GetStream();
            this.PortName = addr;
            // this is for method started to test if there are new data. MSND or EDN are not on Parser so we poll.
            PollDataAvailResult = PollDataAvailCaller.BeginInvoke(null, null);
        }

        /// <summary>
        ///     this function is controlled by the EndThread bool
        /// </summary>
        private void PollDataAvail()
        {
            while (!EndThread)
            {
                // Fires on every 1 ms pass while unread data remains, so handlers can be called
                // repeatedly for the same bytes until they are read.
                if (Strm.DataAvailable)
                    FireDataReceivedEvent();

                System.Threading.Thread.Sleep(1);
            }
        }
        #endregion

        #region wrappers for underlying TcpClient

        /// <summary>
        ///     Return available Tcp ports.
        /// </summary>
        public static string[] GetTcpPortNames()
        {
            // Default search window is 500 ms.
            var searchTime = 500;
            var udp = new PriteVoSearch();
            return udp.GetPortNames(searchTime);
        }

        /// <summary>
        ///     Return available Tcp ports.
        /// </summary>
        /// <param name="searchTimeMs"> Time in ms to search before abort</param>
        /// <param name="searchCode">
        ///     Default is hard code to PriteVoU2E. used set other codes like "WIZ110SR" or "WIZ110SR by
        ///     macaddr."
        /// </param>

        public static string[] GetTcpPortNames(int searchTimeMs, string searchCode=null)
        {
            var udp = new PriteVoSearch();
            return udp.GetPortNames(searchTimeMs,searchCode);
        }

        /// <summary>
        ///     Gets the number of bytes of data in the receive buffer.
        /// </summary>
        public override int BytesToRead => Client.Available;

        /// <summary>
        ///     Gets a value indicating whether the underlying <see cref="TcpClient" /> is connected.
        /// </summary>
        public override bool Connected => Client.Connected;

        #endregion

        public override int ReadByte()
        {
            return Strm.ReadByte();
        }

        public override void Write(byte[] data, int start, int count)
        {
            Strm.Write(data, start, count);
        }
    }
}
