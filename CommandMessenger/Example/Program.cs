using System;
using System.Net;
using System.Threading;
using CommandMessenger;

namespace Example
{
    /// <summary>
    /// Connects to a controller, sends an ASCII and a binary command that wait for their replies,
    /// and shows a callback called for a command that needs no acknowledgement.
    /// Usage: Example.exe ADDRESS [SEARCH_ADDRESS]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            // IPAddress.Parse throws FormatException on a malformed second argument, before any
            // connection is tried.
            PriteVoSearch.SearchAddress = IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1");

            var messenger = new CmdMessenger();
            Console.WriteLine("Ports: " + string.Join(", ", messenger.GetPortNames()));
            if (!messenger.StartListening(address, 115200))
            {
                Console.WriteLine("Could not connect to " + address);
                return 1;
            }
            Console.WriteLine("Connected to " + address);

            var ascii = new AsciiOutputCommand(5, 5, 1000);
            ascii.AddArgument(7);
            ascii.AddArgument(1.5f);
            ascii.AddArgument(true);
            InputCommand reply = messenger.SendCommand(ascii);
            // C# evaluates call arguments left to right, so the Read calls take the reply's
            // arguments in the order int, float, bool, the same order they were added.
            Console.WriteLine("ASCII reply {0}: {1} {2} {3}", reply.CommandId, reply.ReadInt32Arg(), reply.ReadFloatArg(), reply.ReadBoolArg());

            var binary = new BinaryOutputCommand(140, 140, 1000);
            binary.AddArgument((ushort)300);
            binary.AddArgument(2.5f);
            reply = messenger.SendCommand(binary);
            Console.WriteLine("Binary reply {0}: {1} {2}", reply.CommandId, reply.ReadUInt16Arg(), reply.ReadFloatArg());

            var called = new ManualResetEvent(false);
            // The callback is attached before the command is sent, so a reply that arrives at once
            // still finds it.
            messenger.Attach(6, cmd => { Console.WriteLine("Callback called for command " + cmd.CommandId); called.Set(); });
            messenger.SendCommandAscii(6);
            if (!called.WaitOne(1000))
            {
                Console.WriteLine("No callback for command 6");
            }

            messenger.StopListening();
            Console.WriteLine("Disconnected");
            return 0;
        }
    }
}
