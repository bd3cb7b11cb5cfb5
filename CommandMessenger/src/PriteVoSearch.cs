using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
namespace CommandMessenger
{
    /// <summary>
    /// Finds network adapters by broadcasting a search message over UDP and collecting the replies
    /// that arrive within a time window.
    /// </summary>
    public class PriteVoSearch
    {
        private PriteVoComms.clsSckUDP SckUDP;
        private PriteVoComms.clsSEC Sec;
        private IPEndPoint UdpRep;

        // We can search for more then one, so we need a list as a container
        private List<String> PortNames;

        /// <summary>
        /// Where the search request is sent; the broadcast address unless a run points it
        /// elsewhere, such as 127.0.0.1 for a device on this machine.
        /// </summary>
        public static IPAddress SearchAddress { get; set; } = IPAddress.Broadcast;

        public PriteVoSearch()
            : this(System.Net.IPAddress.Any)
        {
           
        }

        public PriteVoSearch(System.Net.IPAddress localAddress)
        {
            // Set up UDP class
            SckUDP = new PriteVoComms.clsSckUDP();
            SckUDP.DataArrival += new PriteVoComms.clsSckUDP.DataArrivalEventHandler(SckUDP_DataArrival);
            SckUDP.SocketError += new PriteVoComms.clsSckUDP.SocketErrorEventHandler(SckUDP_SocketError);
            // Port 0 lets the operating system choose a free local port for the replies.
            SckUDP.Bind(localAddress, 0);

            // Set up security class
            Sec = new PriteVoComms.clsSEC();

            // Create udp send point to use in search
            UdpRep = new IPEndPoint(SearchAddress, 50001);

        }


        /// <summary>
        /// Each call starts a fresh list. A null or empty search code is replaced by a single space
        /// before the message is built.
        /// </summary>
        public string[] GetPortNames(int searchTimeMs=500,string searchCode = null)
        {
            // Create list for storing the porotname
            PortNames = new List<String>();

            // Set Search code
            if (searchCode == null || searchCode.Length <= 0)
            {
                searchCode = " ";
            }

            // Make the data we send
            byte[] sendData = Sec.SeachMsgBytes(searchCode);

            // This is the "main" sender command. we are sending on port 50001
            SckUDP.SendTo(sendData, UdpRep);

            // we wait the whole search time while the replies arrive
            using (EventWaitHandle waitHandle = new AutoResetEvent(false))
            {
                // The event is never set, so this always waits the full searchTimeMs while
                // DataArrival fills PortNames.
                waitHandle.WaitOne(searchTimeMs);
            }


            // Snapshot of the replies seen so far; replies arriving after this are not returned by
            // this call.
            return PortNames.ToArray();
        }
        
                 
       

        private void SckUDP_DataArrival(int length, byte[] dat)
        {
          

            // copy the received bytes
            byte[] replyBytes = new byte[length];
            Array.ConstrainedCopy(dat,0,replyBytes,0,length);
            // Replies shorter than 10 bytes are ignored. Otherwise the first 10 bytes are dropped
            // and the rest is decoded as ASCII, e.g. a 25-byte reply yields 15 characters.
            if (length < 10)
            {
                // we must skip if there is not enought data for a reply.
                return;
            }

            // skip the first 10 bytes of the reply
            byte[] replyBody = new byte[length-10];
            Array.ConstrainedCopy(replyBytes, 10, replyBody, 0, length-10);

            // Convert message to char
            string recivedMsg = System.Text.Encoding.ASCII.GetString(replyBody);


            // Check the header of the reply
            if (recivedMsg.StartsWith("PW", StringComparison.Ordinal))
            {

                // Parse what was recevied
                PriteVoComms.clsSEC SecUdpRead = PriteVoComms.clsSEC.parsingMsg(recivedMsg);

                // check is we find there "magikcode" that states the device is the one we want. The code could be more unique but is fine for now.
                if (SecUdpRead.MC.data.Length == 17)
                {
                    // We found a host(port), not we just need to report it back
                    PortNames.Add(SecUdpRead.LI.data);
                }
                else
                {
                    // we device was a host but not a U2E so we skip it.
                    return;
                }

            }
            else
            {
                // data is not a search reply so we just skip it.
                return;
            }

        }

        /// <summary>
        /// Socket errors are ignored; the search just returns whatever replies were collected.
        /// </summary>
        private void SckUDP_SocketError(Exception err)
        {
        }


    }
}
