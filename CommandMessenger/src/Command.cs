/*
 * Holds a received command and lets callers read its arguments in order, one typed read at a time.
 * AsciiInputCommand keeps the arguments as strings and parses each one on read. It tracks an index
 * plus a flag that marks the current argument as consumed. BinaryInputCommand keeps the raw bytes
 * and copies each value out through unmanaged memory, moving a byte offset forward by the value's
 * marshalled size. The two constructors split command IDs at CmdMessenger.FirstBinaryCommandId, so
 * IDs 0–127 are ASCII and 128–255 are binary.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CommandMessenger
{
    /// <summary>
    /// Received command. Use the ReadXXX functions to read the arguments in order.
    /// </summary>
    public abstract class InputCommand
    {
        public readonly int CommandId;
        public readonly bool IsBinary;

        public InputCommand(int commandId, bool isBinary)
        {
            this.CommandId = commandId;
            this.IsBinary = isBinary;
        }

        public abstract bool ReadBoolArg();

        public abstract short ReadInt16Arg();

        public abstract ushort ReadUInt16Arg();

        public abstract int ReadInt32Arg();

        public abstract uint ReadUInt32Arg();

        public abstract float ReadFloatArg();

        public abstract double ReadDoubleArg();

        public abstract string ReadStringArg();
    }

    public class AsciiInputCommand : InputCommand
    {
        private readonly string[] _arguments;
        /// <summary>
        /// _arg indexes the current argument; _dumped records that it has been read, so the next
        /// read must move on first.
        /// </summary>
        private int _arg;
        private bool _dumped;

        public AsciiInputCommand(int cmdId, string[] arguments) : base(cmdId, false)
        {
            if (cmdId >= CmdMessenger.FirstBinaryCommandId || cmdId < 0) throw new ArgumentException("Command ID out of range.");
            _arguments = arguments;
        }

        public string this[int index] => _arguments[index];

        /// <summary>
        /// Advances only when the current argument has been consumed. With two arguments, the first
        /// read uses index 0 without moving and the second moves to 1. A third read finds _arg ==
        /// Length - 1 and gets false, so the caller throws.
        /// </summary>
        public bool Next()
        {
            if (_dumped)
            {
                if (_arg < _arguments.Length - 1)
                {
                    _arg++;
                    _dumped = false;
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calling this after a read moves the cursor, but repeated calls do not move it again,
        /// since the flag is cleared.
        /// </summary>
        public bool Available() => Next();

        /// <summary>
        /// Goes through the integer parser, so "0" is false, any other integer is true and
        /// non-numeric text throws.
        /// </summary>
        public override bool ReadBoolArg() => ReadInt32Arg() != 0;

        public override short ReadInt16Arg()
        {
            if (Next())
            {
                // Integer reads use the thread's current culture; only the float and double reads
                // pass Globals.GlobalCulture.
                var retVal = short.Parse(_arguments[_arg]);
                _dumped = true;
                return retVal;
            }
            throw new IndexOutOfRangeException("Insufficient ASCII data to execute ReadInt16Arg()");
        }

        public override ushort ReadUInt16Arg()
        {
            if (Next())
            {
                var retVal = ushort.Parse(_arguments[_arg]);
                _dumped = true;
                return retVal;
            }
            throw new IndexOutOfRangeException("Insufficient ASCII data to execute ReadUInt16Arg()");
        }

        public override int ReadInt32Arg()
        {
            if (Next())
            {
                var retVal = int.Parse(_arguments[_arg]);
                _dumped = true;
                return retVal;
            }
            throw new IndexOutOfRangeException("Insufficient ASCII data to execute ReadInt32Arg()");
        }

        public override uint ReadUInt32Arg()
        {
            if (Next())
            {
                var retVal = uint.Parse(_arguments[_arg]);
                _dumped = true;
                return retVal;
            }
            throw new IndexOutOfRangeException("Insufficient ASCII data to execute ReadUInt32Arg()");
        }

        public override float ReadFloatArg()
        {
            if (Next())
            {
                // The fixed en-US culture makes "1.5" parse as 1.5 whatever the machine locale is.
                var retVal = float.Parse(_arguments[_arg], Globals.GlobalCulture);
                _dumped = true;
                return retVal;
            }
            throw new IndexOutOfRangeException("Insufficient ASCII data to execute ReadFloatArg()");
        }

        public override double ReadDoubleArg()
        {
            if (Next())
            {
                var retVal = double.Parse(_arguments[_arg], Globals.GlobalCulture);
                _dumped = true;
                return retVal;
            }
            throw new IndexOutOfRangeException("Insufficient ASCII data to execute ReadDoubleArg()");
        }

        public override string ReadStringArg()
        {
            // A null entry is treated like a missing argument and throws.
            if (Next() && (_arguments[_arg] != null))
            {
                _dumped = true;
                return _arguments[_arg];
            }
            throw new IndexOutOfRangeException("Insufficient ASCII data to execute ReadStringArg()");
        }
    }

    public class BinaryInputCommand : InputCommand
    {
        public readonly byte[] Bytes;
        private int _Idx;

        /// <summary>
        /// Checks that the marshalled size fits in the bytes left after startIdx, then marshals
        /// those bytes into T. For example, an int needs 4 bytes, so a 6-byte array read from
        /// startIdx 3 throws because only 3 remain.
        /// </summary>
        public static T GetFromBytes<T>(byte[] inVal, int startIdx) where T: new()
        {
            T value = new T();
            // Get structure size
            int size = Marshal.SizeOf(value);
            // Check if we can acess this data.
            if (size > inVal.Length-startIdx)
            {
                throw new IndexOutOfRangeException("Insufficient binary data to execute ReadArg<" + value.GetType().Name + ">()");
            }

            // Allocate memory
            var handle = Marshal.AllocHGlobal(size);

            // copied the bytes into the IntPtr
            Marshal.Copy(inVal, startIdx, handle, size);

            // Marshal the data to a new instance
            value = (T)Marshal.PtrToStructure(handle, typeof(T));

            // Free our allocaded memory
            Marshal.FreeHGlobal(handle);

            return value;
        }

        public BinaryInputCommand(int cmdId, byte[] arguments):base(cmdId, true)
        {
            // Binary IDs must fit in a byte above the ASCII range, 128–255.
            if (cmdId < CmdMessenger.FirstBinaryCommandId || cmdId > 255) throw new ArgumentException("Command ID out of range.");
            this.Bytes = arguments;
        }

        /// <summary>
        /// The offset moves only after a successful read, so a read that throws leaves _Idx
        /// unchanged.
        /// </summary>
        public T ReadArg<T>() where T : new()
        {
            var argument = GetFromBytes<T>(Bytes, _Idx);
            _Idx += Marshal.SizeOf(argument);
            return argument;
        }

        /// <summary>
        /// Marshal.SizeOf gives 4 for bool, so this consumes four bytes, not one.
        /// </summary>
        public override bool ReadBoolArg() => ReadArg<bool>();


        public override short ReadInt16Arg() => ReadArg<short>();


        public override ushort ReadUInt16Arg() => ReadArg<ushort>();


        public override int ReadInt32Arg() => ReadArg<int>();


        public override uint ReadUInt32Arg() => ReadArg<uint>();


        public override float ReadFloatArg() => ReadArg<float>();


        public override double ReadDoubleArg() => ReadArg<double>();


        /// <summary>
        /// Decodes every remaining byte as Windows-1252 without advancing the offset, so a second
        /// call returns the same text.
        /// </summary>
        public override string ReadStringArg() => new string(CmdMessenger.StringEncoder.GetChars(Bytes,_Idx,Bytes.Length-_Idx));
    }
}
