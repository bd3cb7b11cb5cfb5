// Stand-in for the network adapter maker's search message class (PriteVoComms.clsSEC), which no
// package registry serves. Its wire format is this project's own:
//   search request: ASCII "PVSEARCH" followed by the search code;
//   search reply:   a 10-byte header (ASCII "PVSEARCHOK"), then ASCII "PW;MC=<mac>;LI=<address>",
//                   <mac> written as 17 characters (aa:bb:cc:dd:ee:ff).
// PriteVoSearch drops the header and hands the rest to parsingMsg.
using System;
using System.Text;

namespace PriteVoComms
{
    public class clsSEC
    {
        public const string SearchPrefix = "PVSEARCH";
        public const string ReplyHeader = "PVSEARCHOK";

        public class Field
        {
            public string data = "";
        }

        /// <summary>The adapter's MAC address.</summary>
        public Field MC = new Field();
        /// <summary>The address to connect to.</summary>
        public Field LI = new Field();

        public byte[] SeachMsgBytes(string searchCode)
        {
            return Encoding.ASCII.GetBytes(SearchPrefix + searchCode);
        }

        public static clsSEC parsingMsg(string msg)
        {
            var sec = new clsSEC();
            foreach (string part in msg.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string value = part.Substring(eq + 1);
                switch (part.Substring(0, eq))
                {
                    case "MC": sec.MC.data = value; break;
                    case "LI": sec.LI.data = value; break;
                }
            }
            return sec;
        }
    }
}
