// Stand-in for SerialPortFixer, an outside Windows-only workaround that clears a serial port's
// abort-on-error flag before the port is opened. Compiled into CommandMessenger; it changes
// nothing, so ComConnection opens the port through SerialPort as written.
namespace CommandMessenger
{
    internal static class SerialPortFixer
    {
        public static void Execute(string portName)
        {
        }
    }
}
