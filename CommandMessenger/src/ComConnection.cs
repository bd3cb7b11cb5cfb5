using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace CommandMessenger
{
    /// <summary>
    /// Connection over a SerialPort; incoming data is signalled through the port's DataReceived
    /// event.
    /// </summary>
    class ComConnection: Connection
    {
        private readonly SerialPort Port;
        private readonly Stream _internalSerialStream;


        protected override void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing. The handler is detached before
            // teardown so no DataReceived call runs against a closing port.
            if (disposed) return;
            Port.DataReceived -= Port_DataReceived;
            SafeDisconnect(Port, _internalSerialStream);

            disposed = true;
        }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="ComConnection"/> class.
        /// </summary>
        /// <param name="portName">Name of the serial port, e.g. "COM1"</param>
        /// <param name="baudRate">Baud rate, e.g. 115200</param>
        /// <param name="timeoutMs">Receive and transmit timeout in milliseconds</param>
        public ComConnection(string portName, int baudRate, int timeoutMs = 1000)
        {
            SerialPortFixer.Execute(portName);

            // Handshake lines DTR and RTS are both held off; reads and writes share one timeout.
            Port = new SerialPort(portName, baudRate) { ReadTimeout = timeoutMs, WriteTimeout = timeoutMs, DtrEnable = false, RtsEnable = false };
            Port.Open();
            try
            {
                _internalSerialStream = Port.BaseStream;
                // Bytes buffered before this connection are dropped so parsing starts clean.
                Port.DiscardInBuffer();
                Port.DiscardOutBuffer();
                if (Connected && _internalSerialStream != null)
                {
                    Port.DataReceived += Port_DataReceived;
                    this.PortName = portName;
                }
                else
                {
                    throw new IOException($"Connection to {portName} failed. Connected={Connected}, (stream==null)={_internalSerialStream == null}");
                }
            }
            catch (Exception)
            {
                // If BaseStream was never obtained, the stream is read from the SerialPort's
                // private field so it can still be shut down. If that field does not exist, the
                // original exception is rethrown without cleanup.
                var safeStream = _internalSerialStream;
                if (safeStream == null)
                {
                    // Fetch the internal serial stream from the underlying SerialPort
                    var internalSerialStreamField = typeof(SerialPort).GetField("internalSerialStream", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (internalSerialStreamField == null) throw;
                    safeStream = (Stream) internalSerialStreamField.GetValue(Port);
                }
                SafeDisconnect(Port, safeStream);
                throw;
            }
        }

        /// <summary>
        /// Finalizers are suppressed, the event loop is stopped before the stream is closed, and
        /// errors from either close are ignored.
        /// </summary>
        private static void SafeDisconnect(SerialPort port, Stream internalSerialStream)
        {
            GC.SuppressFinalize(port);
            GC.SuppressFinalize(internalSerialStream);

            ShutdownEventLoopHandler(internalSerialStream);

            try
            {
                internalSerialStream.Close();
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                port.Close();
            }
            catch (Exception)
            {
                // ignored
            }

        }

        private static void ShutdownEventLoopHandler(Stream internalSerialStream)
        {
            // For some reason the EventLoopRunner does not shut down the WaitCommEventLoop when the port is closed, and we need to trick it.
            try
            {
                // Relies on private framework field names. If any of them is missing, this returns
                // without doing anything, and any exception is swallowed.
                var eventRunnerField = internalSerialStream.GetType().GetField("eventRunner", BindingFlags.Instance | BindingFlags.NonPublic);
                if (eventRunnerField == null) return;
                var eventRunner = eventRunnerField.GetValue(internalSerialStream);
                var type = eventRunner.GetType();
                var endEventLoopField = type.GetField("endEventLoop", BindingFlags.Instance | BindingFlags.NonPublic);
                var eventLoopEndedSignalField = type.GetField("eventLoopEndedSignal", BindingFlags.Instance | BindingFlags.NonPublic);
                var waitCommEventWaitHandleField = type.GetField("waitCommEventWaitHandle", BindingFlags.Instance | BindingFlags.NonPublic);

                if (endEventLoopField == null || eventLoopEndedSignalField == null || waitCommEventWaitHandleField == null)
                {
                    return;
                }

                var eventLoopEndedSignal = (WaitHandle)eventLoopEndedSignalField.GetValue(eventRunner);
                var waitCommEventWaitHandle = (ManualResetEvent)waitCommEventWaitHandleField.GetValue(eventRunner);

                // Sets the end flag, then keeps signalling the wait handle. It re-signals every
                // 2000 ms until the loop reports it has ended.
                endEventLoopField.SetValue(eventRunner, true);
                do
                {
                    waitCommEventWaitHandle.Set();
                }
                while (!eventLoopEndedSignal.WaitOne(2000));
            }
            catch (Exception)
            {
                // The internals of the .Net framework could change in the future so... dont worry about it
            }
        }

        #endregion

        #region wrappers for underlying SerialPort
        /// <summary>
        /// Return available serial port names.
        /// </summary>
        public static string[] GetComPortNames() => SerialPort.GetPortNames();

        /// <summary>
        /// Gets the number of bytes of data in the receive buffer.
        /// </summary>
        public override int BytesToRead => Port.BytesToRead;

        /// <summary>
        /// Gets a value indicating whether the underlying <see cref="SerialPort"/> is open.
        /// </summary>
        public override bool Connected => Port.IsOpen;

        #endregion

        public override int ReadByte()
        {
            // Any read failure, including a read timeout, is reported as -1, the same value used
            // for end of stream.
            var b = -1;
            try
            {
                b = Port.ReadByte();
            }
            catch
            {
                // ignore
            }
            return b;
        }

        public override void Write(byte[] data, int start, int count) => Port.Write(data, start, count);

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e) => FireDataReceivedEvent();
    }

}
