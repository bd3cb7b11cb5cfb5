/*
 * Manages a serial link that exchanges commands with a device. Open connects and sends three
 * command separators, then waits for three in a row to come back; it tries twice before giving up.
 * The receive handler is attached only after that handshake succeeds. Received bytes go one at a
 * time through ProcessSerialData, a state machine keyed on _IncomingCommandID and _BinaryReadCnt.
 * Finished commands are built in InvokeNewCommandReceived and raised through CommandReceived, and
 * ResetForNextCommand then clears every parse buffer. The write methods send bytes and raise
 * BytesSent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using CommandMessenger;

namespace CommandMessenger
{
    // ReSharper disable once UnusedMember.Global
    public class SerialPortManager
    {
        /// <summary>
        /// Raised for each received byte before that byte is parsed.
        /// </summary>
        public event EventHandler<ReceivedByteEventArgs> ByteReceived;
        public event EventHandler<BytesEventArgs> BytesSent;
        public event EventHandler<ReceivedCommandEventArgs> CommandReceived;

        public readonly char CommandSeparator;
        public readonly char FieldSeparator;

        /// <summary>
        /// Holds the ASCII ID digits while _IncomingCommandID is -1, and the argument text once the
        /// ID is known.
        /// </summary>
        private string _Buffer = "";

        /// <summary>
        /// The expected binary payload length. Zero means the two length bytes have not yet been
        /// read.
        /// </summary>
        private ushort _BinaryReadCnt;

        /// <summary>
        /// First collects the two length bytes, then is cleared and collects the payload.
        /// </summary>
        private readonly List<byte> _BinaryBuffer = new List<byte>();
        /// <summary>
        /// Collects every byte of the current command, including ID and separators, so the raw line
        /// can be passed to CommandReceived.
        /// </summary>
        private readonly List<byte> _BinaryLine=new  List<byte> ();

        private Connection _Port;

        /// <summary>
        /// -2 means skip bytes up to the next command separator. -1 means read ID digits. A value
        /// of zero or more is the ID of the command being read.
        /// </summary>
        private int _IncomingCommandID = -1;
        private readonly Queue<InputCommand> _CmdBuffer = new Queue<InputCommand>();


        public SerialPortManager(char fieldSeparator, char commandSeparator)
        {
            FieldSeparator = fieldSeparator;
            CommandSeparator = commandSeparator;
        }

        public bool Open(string portName, int baudRate, int timeoutMs = 1000)
        {
            return Open(portName, timeoutMs);
        }

        public bool Open(string portName, int timeoutMs = 1000)
        {
            // Reopening always closes any existing connection first.
            if (IsOpen())
                Close();

            try
            {
                _Port = Connection.Open(portName, timeoutMs);

                // Two attempts, each of up to timeoutMs, so a failure can take about twice
                // timeoutMs.
                for (int i = 0; i < 2; i++)
                {
                    Write(CommandSeparator.ToString() + CommandSeparator + CommandSeparator);

                    _IncomingCommandID = -2;

                    int separatorCount = 0;
                    var sw = new Stopwatch();
                    sw.Start();
                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        if (_Port.BytesToRead > 0)
                        {
                            byte inByte = (byte)_Port.ReadByte();
                            char inChar = ByteToChar(inByte);
                            // Any other character resets the count, so only three consecutive
                            // separators succeed. For example, ";;x;" does not.
                            separatorCount = (inChar == CommandSeparator ? separatorCount + 1 : 0);
                        }
                        if (separatorCount >= 3)
                        {
                            ResetForNextCommand();
                            // The handler is attached only now, so the handshake replies read
                            // above never reach the command parser.
                            _Port.DataReceived += DataReceivedHandler;
                            return true;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the method then falls through to Close and returns
                // false.
                Trace.WriteLine(string.Format("SerialPortManager.Open failed: {0}: {1}", ex.GetType(), ex.Message));
            }
            Close();
            return false;
        }

        public bool PortExists()
        {
            string[] ports = SerialPort.GetPortNames();

            return ports.Contains(_Port.PortName);
        }

        public bool Close()
        {
            try
            {
                // Closing when no port is open still returns true.
                if (_Port != null)
                {
                    _Port.Close();
                    _Port = null;
                    ResetForNextCommand();

                    return true;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool IsOpen()
        {
            // An exception from Connected is reported as a closed connection.
            try
            { return _Port != null && _Port.Connected; }
            catch
            { return false; }
        }

        public void Write(string value)
        {

            // Convert string into bytes
            byte[] bytes = CmdMessenger.StringEncoder.GetBytes(value);
            // The text is encoded with CmdMessenger.StringEncoder. The false flag marks the sent
            // buffer as text.
            _Port.Write(bytes, 0, bytes.Length);

            if (BytesSent != null)
                BytesSent(this, new BytesEventArgs(bytes,false));  // Announce buffer is sent
        }

        public void Write(byte[] value)
        {
            _Port.Write(value, 0, value.Length);

            // The true flag marks the sent buffer as binary.
            BytesSent?.Invoke(this, new BytesEventArgs(value, true));  // Announce buffer is sent
        }



        private char ByteToChar(byte inVal)
        {
            var values = new byte[1];
            values[0] = inVal;
            // Decodes with the same encoder used for sending, so received characters can be
            // compared with the separators.
            return CmdMessenger.StringEncoder.GetChars(values, 0, 1)[0];
        }

        private void DataReceivedHandler(object sender, EventArgs e)
        {
            {
                // Only the bytes available at this moment are read; later bytes arrive with the
                // next event.
                int dataLength = _Port.BytesToRead;

                for (int i = 0; i < dataLength; i++)
                {
                    byte inByte;
                    try
                    {
                        inByte = (byte)_Port.ReadByte();
                    }
                    catch
                    {
                        // A failed read discards the partly parsed command and stops the loop.
                        ResetForNextCommand();
                        break;
                    }
                    char inChar = ByteToChar(inByte);

                    if (ByteReceived != null)
                        ByteReceived(this, new ReceivedByteEventArgs(inByte));

                    ProcessSerialData(inByte, inChar);
                }
            }
        }

        private void ProcessSerialData(byte inByte, char inChar)
        {
            // Every byte is recorded, including bytes that are skipped while waiting for the end
            // of a line.
            _BinaryLine.Add(inByte);

            // read binary data
            if (_BinaryReadCnt > 0)
            {
                _BinaryBuffer.Add(inByte);
                if (_BinaryBuffer.Count >= _BinaryReadCnt)
                {
                    InvokeNewCommandReceived(true);
                }
                return;
            }

            // It's a binary stream
            if (_IncomingCommandID >= CmdMessenger.FirstBinaryCommandId)
            {
                _BinaryBuffer.Add(inByte);
                if (_BinaryBuffer.Count >= 2)
                {
                    _BinaryReadCnt = ConvertBytesToUInt16();
                    if (_BinaryReadCnt == 0)
                    {
                        InvokeNewCommandReceived(true);
                    }
                }
                return;
            }

            // Start of new command                                     
            string sch = inChar.ToString() ?? "";

            if (_IncomingCommandID < 0)
            {
                // In state -2 every character except the command separator is dropped.
                if ((_IncomingCommandID == -2) && (inChar == CommandSeparator))
                {
                    // new line coming
                    _IncomingCommandID = -1;
                    return;
                }

                if (_IncomingCommandID == -1)
                {
                    // reading command number as string
                    if (inByte >= CmdMessenger.FirstBinaryCommandId)
                    {
                        if (_Buffer.Length == 0)
                        {
                            _IncomingCommandID = inByte;   // valid binary command id
                            return;
                        }
                        else
                        {
                            ResetForNextCommand();
                            _IncomingCommandID = -2; // bad command - wait until end of line before continuing
                            return;
                        }
                    }
                    // Each single digit is checked on its own and then appended to the ID text.
                    if (int.TryParse(sch, out int _))
                    {
                        _Buffer += inChar;
                        return;
                    }
                    if ((inChar == FieldSeparator) || (inChar == CommandSeparator))
                    {
                        _Buffer.Trim();
                        // The ID must have one to three digits, parse as an int, and lie from 0 to
                        // below FirstBinaryCommandId. A bad ID that ends with a command separator
                        // restarts at -1; one that ends with a field separator skips to the end of
                        // the line. Example: "12," sets ID 12 and goes on to read arguments, while
                        // "12;" raises command 12 with no arguments.
                        if (_Buffer.Length < 1 || _Buffer.Length > 3 || !int.TryParse(_Buffer, out _IncomingCommandID) || _IncomingCommandID >= CmdMessenger.FirstBinaryCommandId || _IncomingCommandID < 0)
                        {
                            ResetForNextCommand();   // bad command id
                            _IncomingCommandID = inChar == CommandSeparator ? -1 : -2;
                        }
                        else if (inChar == CommandSeparator)
                        {
                            _Buffer = "";
                            InvokeNewCommandReceived(false);
                        }
                        _Buffer = "";
                        return;
                    }
                    // Carriage returns and line feeds are ignored before a command. Any other
                    // stray character makes the parser skip the rest of the line.
                    if ((inChar != '\r') && (inChar != '\n'))
                    {
                        ResetForNextCommand();
                        _IncomingCommandID = -2;   // bad char wait until end of line before continuing
                        return;
                    }
                }

            }
            else if (inChar == CommandSeparator)
            {
                // An ASCII command ends at the command separator. The argument text gathered so
                // far is split into fields.
                InvokeNewCommandReceived(false);
                return;
            }
            else
            {
                // Field separators are kept in the buffer and are split out later by Split.
                _Buffer += inChar;
            }
        }

        private ushort ConvertBytesToUInt16()
        {
            // The buffer is copied and then cleared, so payload collection starts from an empty
            // list.
            var bytes = new byte[_BinaryBuffer.Count];
            _BinaryBuffer.CopyTo(bytes);
            _BinaryBuffer.Clear();

            return BinaryInputCommand.GetFromBytes<ushort>(bytes, 0);
        }

        private void InvokeNewCommandReceived(bool binary)
        {
            InputCommand cmd;
            try
            {

                if (binary)
                {
                    var data = new byte[_BinaryBuffer.Count];

                    _BinaryBuffer.CopyTo(data);

                    cmd = new BinaryInputCommand(_IncomingCommandID, data);
                }
                else
                {
                    string[] arguments = Split(_Buffer);
                    cmd = new AsciiInputCommand(_IncomingCommandID, arguments);
                }
            }

            catch
            {
                // If a command cannot be built, it is dropped with no event and the parser resets.
                ResetForNextCommand();
                return;
            }
            if (CommandReceived != null)
            {
                // Handlers get a copy of the raw bytes, because the list is cleared right after
                // the event.
                var b = new byte[_BinaryLine.Count];
                _BinaryLine.CopyTo(b);
                var cmdev=new ReceivedCommandEventArgs(cmd, b);
                CommandReceived(this, cmdev);
            }

            // The reset comes after the handlers return, because they run synchronously on the
            // receiving thread.
            ResetForNextCommand();
        }

        private void ResetForNextCommand()
        {
            _BinaryReadCnt = 0;
            _IncomingCommandID = -1;
            _BinaryBuffer.Clear();
            _Buffer = "";
            _BinaryLine.Clear();

        }

        /// <summary>
        /// Splits on FieldSeparator and keeps empty fields in the middle but drops an empty last
        /// one. Example: "1,,2" gives ["1","","2"], "1,2," gives ["1","2"], and "" gives an empty
        /// array.
        /// </summary>
        private string[] Split(string input)
        {
            string item = "";

            var args = new List<string>();

            for (int i = 0; i < input.Length; i++)
            {

                char c = input[i];

                if (c == FieldSeparator)
                {
                    args.Add(item);
                    item = "";
                }
                else
                    item += c;

            }
            if (item.Length > 0)
                args.Add(item);

            return args.ToArray();
        }

        private void CommsWriteLine<T>(T value)
        {
            // A newline is appended, and the text goes through the byte overload, so BytesSent
            // reports it as binary.
            Write(CmdMessenger.StringEncoder.GetBytes(value.ToString() + "\n"));
        }

        private void CommsWrite<T>(T value)
        {
            // Sent without a newline, through the same byte overload.
            Write(CmdMessenger.StringEncoder.GetBytes(value.ToString()));
        }
    }


    /// <summary>
    /// Carries the parsed command together with the raw bytes of its line as received.
    /// </summary>
    public class ReceivedCommandEventArgs : EventArgs
    {
        public ReceivedCommandEventArgs(InputCommand cmd, byte[] bytes)
        {
            Cmd = cmd;
            Bytes = bytes;
        }

        public InputCommand Cmd { get; private set; }
        public byte[] Bytes { get; private set; }
    }
}
