/*
 * Builds commands to send to a device, in one of two forms. The abstract base holds the command
 * ID, the acknowledgment settings and whether the command is binary. The ASCII form keeps its
 * arguments as strings and joins them into text. The binary form marshals each argument into raw
 * bytes and frames them as one ID byte, a two-byte payload length and then the payload. Each
 * constructor rejects IDs outside its own range, so a given ID can belong to only one form.
 * Without acknowledgment, AckCmdId is -1 and Timeout is 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CommandMessenger
{
    /// <summary> Base class for all commands sent from C# to an Arduino. </summary>
    public abstract class OutputCommand
    {
        /// <summary>
        /// Set once by the constructor and readonly after that, so a command never switches between
        /// the ASCII and binary layouts.
        /// </summary>
        public readonly bool IsBinary;

        public int CmdId { get; set; }             // < Command ID
        public bool ReqAck { get; set; }           // < Flag whether command requires acknowledgment.
        public int AckCmdId { get; set; }          // < Acknowledgment command ID
        public int Timeout { get; set; }           // < Acknowledgement timeout

        public abstract void AddArgument<T>(T arg) where T : new();
        public abstract void AddArgument<T>(IList<T> arg) where T : new();

        protected OutputCommand(int cmdId, bool reqAck, int ackCmdId, int timeout, bool isBinary)
        {
            ReqAck = reqAck;
            CmdId = cmdId;
            AckCmdId = ackCmdId;
            Timeout = timeout;
            IsBinary = isBinary;
        }
    }



    // ReSharper disable once UnusedMember.Global
    public partial class AsciiOutputCommand : OutputCommand
    {
        private readonly List<string> _arguments = new List<string>();
        public string[] Arguments { get {return _arguments.ToArray(); } }

        public AsciiOutputCommand(int cmdId)
            : base(cmdId, false, -1, 0, false)
        {
            // ASCII IDs must be from 0 up to FirstBinaryCommandId minus one. The receiving parser
            // in SerialPortManager treats any first byte at or above that value as a binary ID.
            if (cmdId >= CmdMessenger.FirstBinaryCommandId || cmdId < 0) throw new ArgumentException("Command ID out of range.");
        }

        /// <summary>
        /// This overload sets ReqAck to true. The other overload sets it to false.
        /// </summary>
        public AsciiOutputCommand(int cmdId, int ackCmdId, int timeout)
            : base(cmdId, true, ackCmdId, timeout, false)
        {
            if (cmdId >= CmdMessenger.FirstBinaryCommandId || cmdId < 0) throw new ArgumentException("Command ID out of range.");
        }

        public string GetCommandString(char fieldSeperator, char commandSeparator, bool printLf)
        {
            // The invariant culture keeps the ID digits independent of the machine's locale.
            // Example: CmdId 5, arguments "1" and "2", field ',' and command ';' with printLf true
            // give "5,1,2;\n".
            string commandString = CmdId.ToString(System.Globalization.CultureInfo.InvariantCulture);

            foreach (string s in _arguments)
            {
                commandString += fieldSeperator + s;
            }
            commandString += commandSeparator;

            if (printLf)
            {
                commandString += "\n";
            }
            return commandString;
        }

        public override void AddArgument<T>(IList<T> arg)
        {
            // Each element becomes its own field, so a list of three values adds three separated
            // arguments rather than one.
            for (int i = 0; i < arg.Count; i++)
            {
                _arguments.Add(arg[i].ToString());
            }
        }

        public void AddArgument(bool arg)
        {
            // Booleans are sent as "1" or "0", not as "True" or "False".
            _arguments.Add(arg ? "1" : "0");
        }


    }



    // ReSharper disable once UnusedMember.Global
    public class BinaryOutputCommand : OutputCommand
    {
        private readonly List<byte[]> _arguments = new List<byte[]>();
        public byte[][] Arguments { get { return _arguments.ToArray(); } }

        public BinaryOutputCommand(int cmdId)
            : base(cmdId, false, -1, 0, true)
        {
            // The upper bound of 255 is needed because GetCommandBytes writes the ID into a single
            // byte.
            if (cmdId < CmdMessenger.FirstBinaryCommandId || cmdId > 255) throw new ArgumentException("Command ID out of range.");
        }

        public BinaryOutputCommand(int cmdId, int ackCmdId, int timeout)
            : base(cmdId, true, ackCmdId, timeout, true)
        {
            if (cmdId < CmdMessenger.FirstBinaryCommandId || cmdId > 255) throw new ArgumentException("Command ID out of range.");
        }

        public static byte[] ToBytes<T>(T inVal) where T : new()
        {
            // Marshal.SizeOf gives the unmanaged size, for example 4 for an int or 2 for a ushort.
            // The bytes come out in the machine's native byte order. The unmanaged block is freed
            // once its bytes are copied into the managed array.
            int size = Marshal.SizeOf(inVal);
            IntPtr inPtr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(inVal, inPtr, false);
            var inArray = new byte[size];
            Marshal.Copy(inPtr, inArray, 0, size);
            Marshal.FreeHGlobal(inPtr);
            return inArray;
        }

        public byte[] GetCommandBytes()
        {
            // The total payload length becomes the length field of the frame header.
            int size = 0;
            foreach (byte[] b in _arguments)
            {
                size += b.Length;
            }

            // Three header bytes come before the payload: the ID and then the two bytes of the
            // length. Example: two int arguments give size 8, an 11-byte array, and header length
            // bytes 8 and 0 on a little-endian machine.
            byte[] commandBytes = new byte[size+3];
            commandBytes[0] = (byte)CmdId;

            // The length is cast to ushort, so it encodes payloads of up to 65535 bytes.
            byte[] dsize = ToBytes((ushort)size);
            commandBytes[1] = dsize[0];
            commandBytes[2] = dsize[1];

            int idx = 3;
            foreach (byte[] arg in _arguments)
               {
                foreach (byte b in arg)
                {
                    commandBytes[idx] = b;
                    idx++;
                }
            }

            return commandBytes;
        }

        public override void AddArgument<T>(T arg)
        {
            // The whole value is marshaled as one argument. Arguments are concatenated in the
            // frame with no separators.
            _arguments.Add(ToBytes(arg));
        }

        public override void AddArgument<T>(IList<T> arg)
        {
            for (int i = 0; i < arg.Count; i++)
            {
                // Each element is marshaled separately, and the elements end up back to back in
                // the payload.
                _arguments.Add(ToBytes(arg[i]));
            }
        }

        public void AddArgument(byte[] arg, int count=0)
        {
            // With count 0, or count equal to the array length, the caller's array itself is
            // stored. Otherwise only the first count bytes are copied. Example: a 4-byte array
            // with count 2 stores bytes 0 and 1. A count larger than the array throws
            // IndexOutOfRangeException.
            if (count == 0 || arg.Length == count)
            {
                _arguments.Add(arg);
                return;
            }
            var value = new byte[count];
            for (int i = 0; i < count; i++)
            {
                value[i] = arg[i];
            }
            _arguments.Add(value);
        }
    }
}
