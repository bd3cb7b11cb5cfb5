using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace CommandMessenger
{
    /// <summary>
    ///     Controller for serial communication with Arduino using the CmdMessenger library.
    /// </summary>
    public class CmdMessenger
    {
        /// <summary>
        /// One pending wait for an acknowledgement. OnNewCommandReceived sets Cmd on the receive
        /// side and BlockUntilReply reads it; both do so under the lock on _WaitForCmdList.
        /// </summary>
        private class WaitForCmd
        {
            public readonly int CmdId;
            public InputCommand Cmd;

            public WaitForCmd(int cmdId)
            {
                CmdId = cmdId;
            }
        }

        /// <summary>
        /// Command IDs below this value are ASCII commands and IDs from this value up to 255 are
        /// binary; the input command constructors enforce this split.
        /// </summary>
        public const byte FirstBinaryCommandId = 128;
        /// <summary>
        /// Single-byte code page, so each byte maps to one char. BytesEventArgs.ToString and
        /// BinaryInputCommand.ReadStringArg both decode with it.
        /// </summary>
        public static Encoding StringEncoder = Encoding.GetEncoding("Windows-1252");
        private SerialPortManager _Comms;
        private Dictionary<int, MessengerCallbackFunction> _CallbackList;
        private MessengerCallbackFunction _DefaultCallback;
        private Control _ControlToInvokeOn;
        /// <summary>
        /// Shared between the sending thread (SetupForBlocking, BlockUntilReply) and the receive
        /// handler, so every access locks the list itself.
        /// </summary>
        private List<WaitForCmd> _WaitForCmdList = new List<WaitForCmd>(5);

        public CmdMessenger()
        {
            // Defaults are '|' between fields and carriage return (13) after each command.
            Init('|', (char) 13);
        }

        public CmdMessenger(Control controlToInvokeOn)
        {
            Init('|', (char) 13, controlToInvokeOn);
        }

        public CmdMessenger(char fieldSeparator, char commandSeparator, Control controlToInvokeOn)
        {
            Init(fieldSeparator, commandSeparator, controlToInvokeOn);
        }

        /// <summary>
        ///     Gets a value indicating whether the connection is open.
        /// </summary>
        public bool Listening => _Comms.IsOpen();


        /// <summary>
        ///     When set, a line feed is appended after each ASCII command that is sent.
        /// </summary>
        public bool PrintLf { get; set; }

        public void SetControlToInvokeOn(Control controlToInvokeOn)
        {
            _ControlToInvokeOn = controlToInvokeOn;
        }

        public string[] GetPortNames()
        {
            return Connection.GetPortNames();
        }

        #region Callback attachments

        /// <summary>
        /// Used only for command IDs that have no entry in _CallbackList. While it is null, such
        /// commands reach no callback.
        /// </summary>
        public void Attach(MessengerCallbackFunction newFunction)
        {
            _DefaultCallback = newFunction;
        }

        /// <summary>
        ///     Attach a callback function to a specific message type.
        ///     Avoids the use if not nice to use huge switch-case statements.
        /// </summary>
        /// <param name="messageId">Command ID to attach callback for</param>
        /// <param name="newFunction">Function to attach to command ID</param>
        public void Attach(int messageId, MessengerCallbackFunction newFunction)
        {
            // Indexer assignment, so attaching a second function to the same ID replaces the
            // first.
            _CallbackList[messageId] = newFunction;
        }

        #endregion

        #region Event handlers

        public event EventHandler<ReceivedByteEventArgs> ByteReceived;

        public event EventHandler<BytesEventArgs> BytesReceived;

        public event EventHandler<BytesEventArgs> BytesSent;

        #endregion

        #region Public methods

        /// <summary>
        ///     Try to start listening on a given COM port.
        /// </summary>
        /// <param name="portName">Port to open</param>
        /// <param name="baudRate">Baud rate to use</param>
        /// <param name="timeoutMs">Time, in milliseconds, before a timeout if a response is not sent.</param>
        public bool StartListening(string portName, int baudRate, int timeoutMs = 1000)
        {
            return _Comms.Open(portName, baudRate, timeoutMs);
        }


        public bool StopListening()
        {
            return _Comms.Close();
        }


        public void SendCommandAscii(int cmdId)
        {
            var cmd = new AsciiOutputCommand(cmdId);
            SendCommand(cmd);
        }

        public void SendCommandBinary(int cmdId)
        {
            var cmd = new BinaryOutputCommand(cmdId);
            SendCommand(cmd);
        }

        /// <summary>
        ///     Send a command and, if required, wait for its acknowledge command.
        /// </summary>
        /// <param name="cmd">Command to be send (including send and acknowledge</param>
        /// <returns>Acknowledge command, or null if no acknowledge is required</returns>
        public InputCommand SendCommand(AsciiOutputCommand cmd)
        {
            // Build the command
            var str = cmd.GetCommandString(_Comms.FieldSeparator, _Comms.CommandSeparator, PrintLf);
            WaitForCmd blockingWaitCmd = null;
            // The wait entry is registered before the write, so an acknowledgement that arrives
            // before BlockUntilReply starts polling is still captured.
            if (cmd.ReqAck)
            {
                blockingWaitCmd = SetupForBlocking(cmd.AckCmdId);
            }
            if (PrintLf)
            {
                str += '\n';
            }
            try
            {
                _Comms.Write(str);
            }
            catch
            {
                // Write failures are swallowed when no acknowledgement is expected. Otherwise they
                // surface as a TimeoutException, the same type a missed reply produces.
                if (cmd.ReqAck)
                {
                    lock (_WaitForCmdList)
                    {
                        _WaitForCmdList.Remove(blockingWaitCmd);
                    }
                    throw new TimeoutException("Failed to write the command to the serial port.");
                }
            }

            InputCommand reply = null;
            if (cmd.ReqAck)
            {
                reply = BlockUntilReply(blockingWaitCmd, cmd.Timeout);
            }
            return reply;
        }

        public InputCommand SendCommand(BinaryOutputCommand cmd)
        {
            // Build the command
            var binaryCommand = cmd.GetCommandBytes();
            WaitForCmd blockingWaitCmd = null;
            if (cmd.ReqAck)
            {
                blockingWaitCmd = SetupForBlocking(cmd.AckCmdId);
            }
            try
            {
                // write even if the command is empty
                _Comms.Write(binaryCommand);
                // A binary command is terminated by the command separator, written as a separate
                // string write after the raw bytes.
                _Comms.Write(_Comms.CommandSeparator.ToString());
            }
            catch
            {
                if (cmd.ReqAck)
                {
                    lock (_WaitForCmdList)
                    {
                        _WaitForCmdList.Remove(blockingWaitCmd);
                    }
                    throw new TimeoutException("Failed to write to the serial port.");
                }
            }

            InputCommand reply = null;
            if (cmd.ReqAck)
            {
                reply = BlockUntilReply(blockingWaitCmd, cmd.Timeout);
            }
            return reply;
        }

        /// <summary>
        ///     New command received from serial port.
        /// </summary>
        /// <param name="sender">Original sender (we don't know)</param>
        /// <param name="e">Received command arguments</param>
        private void OnNewCommandReceived(object sender, ReceivedCommandEventArgs e)
        {
            // If any pending wait matches the ID, the command goes only to the waiting sender and
            // no callback runs. Every matching wait receives the same command instance.
            var dispatchToCallback = true;
            // Check if we are waiting for a specific command that has been sent earlier
            lock (_WaitForCmdList)
            {
                foreach (var waitCmd in _WaitForCmdList)
                {
                    if (waitCmd.CmdId == e.Cmd.CommandId)
                    {
                        waitCmd.Cmd = e.Cmd;
                        dispatchToCallback = false;
                    }
                }
            }
            // Raised for every received command, including acknowledgements consumed by a wait.
            InvokeBytesReceivedEvent(e);
            if (dispatchToCallback)
            {
                // invoke default callback or user-defined callback if necessary
                MessengerCallbackFunction messengerCallbackFunction = null;
                if (_CallbackList.ContainsKey(e.Cmd.CommandId))
                {
                    messengerCallbackFunction = _CallbackList[e.Cmd.CommandId];
                }
                else if (_DefaultCallback != null)
                {
                    messengerCallbackFunction = _DefaultCallback;
                }
                InvokeCallBack(messengerCallbackFunction, e.Cmd);
            }
        }

        private void InvokeBytesReceivedEvent(ReceivedCommandEventArgs e)
        {
            var dataReceivedArgs = new BytesEventArgs(e.Bytes, e.Cmd.IsBinary);
            var bytesReceived = BytesReceived;
            if (bytesReceived != null)
            {
                // With a control on another thread, BeginInvoke queues the handler onto that
                // control's thread and returns without waiting. With no control, or on its own
                // thread, the handler runs synchronously here.
                if (_ControlToInvokeOn != null && _ControlToInvokeOn.InvokeRequired)
                {
                    _ControlToInvokeOn.BeginInvoke(bytesReceived, this, dataReceivedArgs);
                }
                else
                {
                    bytesReceived(this, dataReceivedArgs);
                }
            }
        }

        private void InvokeCallBack(MessengerCallbackFunction messengerCallbackFunction, InputCommand command)
        {
            if (messengerCallbackFunction != null)
            {
                if (_ControlToInvokeOn != null && _ControlToInvokeOn.InvokeRequired)
                {
                    _ControlToInvokeOn.BeginInvoke(messengerCallbackFunction, command);
                }
                else
                {
                    messengerCallbackFunction(command);
                }
            }
        }

        private WaitForCmd SetupForBlocking(int ackCmdId)
        {
            WaitForCmd waitCmd;
            lock (_WaitForCmdList)
            {
                waitCmd = new WaitForCmd(ackCmdId);
                _WaitForCmdList.Add(waitCmd);
            }
            return waitCmd;
        }

        /// <summary>
        ///     Blocks until the reply has been received.
        ///     Asynchronous events are processed whilst blocking.
        /// </summary>
        /// <param name="WaitCmd">The entry that receives the acknowledgement command</param>
        /// <param name="timeout">Time, in milliseconds, to wait before a TimeoutException is thrown</param>
        private InputCommand BlockUntilReply(WaitForCmd WaitCmd, int timeout)
        {
            // Wait until we get the acknowledge command or timeout
            var timer = new Stopwatch();
            timer.Start();
            // Polls every 1 ms and blocks the calling thread for up to timeout ms. With a timeout
            // of 0 or less the loop never runs, and the result depends only on whether Cmd was
            // already set.
            while (timer.ElapsedMilliseconds < timeout)
            {
                lock (_WaitForCmdList)
                {
                    if (WaitCmd.Cmd != null)
                    {
                        break;
                    }
                }
                System.Threading.Thread.Sleep(1);
            }

            // Return the command ID and arguments for the InputCommand()
            InputCommand retVal;
            // The entry is removed on success and on timeout alike, so the list does not grow. A
            // reply arriving after removal is dispatched to callbacks instead.
            lock (_WaitForCmdList)
            {
                retVal = WaitCmd.Cmd;
                _WaitForCmdList.Remove(WaitCmd);
            }
            if (retVal == null)
            {
                throw new TimeoutException("Timeout waiting for response command " + WaitCmd.CmdId);
            }
            return retVal;
        }

        #region Private methods

        private void Init(char fieldSeparator, char commandSeparator, Control controlToInvokeOn = null)
        {
            // Everything OnNewCommandReceived reads is created before the handlers are subscribed
            // below.
            _Comms = new SerialPortManager(fieldSeparator, commandSeparator);
            SetControlToInvokeOn(controlToInvokeOn);
            _CallbackList = new Dictionary<int, MessengerCallbackFunction>();
            PrintLf = false;
            _Comms.CommandReceived += OnNewCommandReceived;
            _Comms.ByteReceived += OnByteReceived;
            _Comms.BytesSent += OnBytesSent;
        }

        #endregion

        #region Eventhandler callers, for safe event invocation

        private void OnBytesSent(object sender, BytesEventArgs e)
        {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot leave a null delegate to invoke.
            var bytesSent = BytesSent;
            if (bytesSent != null)
            {
                if (_ControlToInvokeOn != null && _ControlToInvokeOn.InvokeRequired)
                {
                    _ControlToInvokeOn.BeginInvoke(bytesSent, this, e);
                }
                else
                {
                    bytesSent(this, e);
                }
            }
        }

        private void OnByteReceived(object sender, ReceivedByteEventArgs e)
        {
            var byteReceived = ByteReceived;
            if (byteReceived != null)
            {
                if (_ControlToInvokeOn != null && _ControlToInvokeOn.InvokeRequired)
                {
                    _ControlToInvokeOn.BeginInvoke(byteReceived, this, e);
                }
                else
                {
                    byteReceived(this, e);
                }
            }
        }

        #endregion

        /// <summary>
        ///     Delegate for new command received functions
        /// </summary>
        /// <param name="receivedCommand">Newly received command</param>
        public delegate void MessengerCallbackFunction(InputCommand receivedCommand);

        #endregion
    }

    public class BytesEventArgs : EventArgs
    {
        public readonly bool IsBinary;
        public readonly byte[] TheBytes;

        public BytesEventArgs(byte[] inVal, bool isBinary)
        {
            TheBytes = inVal;
            IsBinary = isBinary;
        }

        /// <summary>
        /// ASCII payloads are decoded and trimmed. Binary payloads become pipe-separated hex, e.g.
        /// bytes 0x01, 0xAB give "|01|AB|", and an empty payload gives "|".
        /// </summary>
        public override string ToString()
        {
            string str = "";
            if (!IsBinary)
            {
                str = CmdMessenger.StringEncoder.GetString(TheBytes).Trim();
            }
            else
            {
                str = "|";
                foreach (byte b in TheBytes)
                {
                    str = str + b.ToString("X2") + "|";
                }
            }
            return str;
        }
    }

    /// <inheritdoc />
    /// <summary>
    ///     Arguments for ByteReceived event.
    /// </summary>
    public class ReceivedByteEventArgs : EventArgs
    {
        public readonly byte TheByte;

        public ReceivedByteEventArgs(byte inVal)
        {
            TheByte = inVal;
        }
    }
}
