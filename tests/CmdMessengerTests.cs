/*
 * Tests CmdMessenger against the echo device on the loopback address, which returns every byte it
 * is sent, so each command comes back as its own reply. The tests check the text that was sent,
 * the reply's parsed arguments, callback dispatch, timeouts and the port list. Each test that
 * connects stops listening in finally, so no connection carries over into the next test. The
 * device is created lazily, once for the whole run.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading;
using CommandMessenger;
using Xunit;

namespace Tests
{
    /// <summary>The laser controller stand-in on 127.0.0.1, started once for all tests.</summary>
    public static class Device
    {
        private static readonly Lazy<LaserDevice.LaserDevice> _device = new Lazy<LaserDevice.LaserDevice>(() =>
        {
            var device = new LaserDevice.LaserDevice(IPAddress.Loopback);
            device.Start();
            return device;
        });

        /// <summary>
        /// Reading _device.Value starts the device on first use; the returned string matches the
        /// IPAddress.Loopback address the device listens on.
        /// </summary>
        public static string Address { get { var _ = _device.Value; return "127.0.0.1"; } }
    }

    public class CmdMessengerTests
    {
        private static CmdMessenger Connect()
        {
            var messenger = new CmdMessenger();
            // Fails the test at once if the connection cannot start, rather than at the first
            // send.
            Assert.True(messenger.StartListening(Device.Address, 115200));
            return messenger;
        }

        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void AsciiCommandSendsNumbersAndReadsReply(string culture)
        {
            var saved = Thread.CurrentThread.CurrentCulture;
            // Also runs under a culture whose decimal separator is a comma, to check that 1.5 is
            // written with a point either way.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            var messenger = Connect();
            try
            {
                string sent = null;
                messenger.BytesSent += (s, e) => sent = e.ToString();
                // The echo returns id 5, which matches the reply id this command waits for, so
                // SendCommand returns a reply instead of timing out.
                var cmd = new AsciiOutputCommand(5, 5, 1000);
                cmd.AddArgument(7);
                cmd.AddArgument(1.5f);
                cmd.AddArgument(true);

                InputCommand reply = messenger.SendCommand(cmd);

                // The bool is written as 1, and any trailing carriage return is trimmed before the
                // comparison.
                Assert.Equal("5|7|1.5|1", sent.TrimEnd('\r'));
                Assert.Equal(5, reply.CommandId);
                Assert.Equal(7, reply.ReadInt32Arg());
                Assert.Equal(1.5f, reply.ReadFloatArg());
                Assert.True(reply.ReadBoolArg());
            }
            finally
            {
                messenger.StopListening();
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void BinaryCommandPacksArgumentsAndReadsReply()
        {
            var messenger = Connect();
            try
            {
                var cmd = new BinaryOutputCommand(140, 140, 1000);
                cmd.AddArgument((ushort)300);
                cmd.AddArgument(2.5f);

                var reply = (BinaryInputCommand)messenger.SendCommand(cmd);

                // The echoed arguments come back as the same bytes that were sent and are then
                // read back in the same order.
                Assert.Equal(new byte[] { 0x2C, 0x01, 0x00, 0x00, 0x20, 0x40 }, reply.Bytes);
                Assert.Equal(300, reply.ReadUInt16Arg());
                Assert.Equal(2.5f, reply.ReadFloatArg());
            }
            finally
            {
                messenger.StopListening();
            }
        }

        [Fact]
        public void ReceivedCommandsReachAttachedThenDefaultCallback()
        {
            var messenger = Connect();
            try
            {
                var attached = new ManualResetEvent(false);
                var fallback = new ManualResetEvent(false);
                int bytesEvents = 0;
                InputCommand received = null;
                messenger.BytesReceived += (s, e) => Interlocked.Increment(ref bytesEvents);
                // Id 6 goes to its own callback, while the overload without an id catches id 9,
                // which has no callback of its own.
                messenger.Attach(6, cmd => { received = cmd; attached.Set(); });
                messenger.Attach(cmd => { if (cmd.CommandId == 9) fallback.Set(); });

                messenger.SendCommandAscii(6);
                messenger.SendCommandAscii(9);

                Assert.True(attached.WaitOne(1000));
                Assert.True(fallback.WaitOne(1000));
                // Two sends give two echoes, and the test expects BytesReceived to fire once for
                // each.
                Assert.Equal(2, bytesEvents);
                // "6" and the separator, with no arguments: the id is not read as one.
                Assert.Throws<IndexOutOfRangeException>(() => received.ReadInt32Arg());
            }
            finally
            {
                messenger.StopListening();
            }
        }

        [Fact]
        public void UnansweredCommandTimesOut()
        {
            var messenger = Connect();
            try
            {
                // The echo answers with id 5, never with the 4 this command waits for.
                Assert.Throws<TimeoutException>(() => messenger.SendCommand(new AsciiOutputCommand(5, 4, 200)));
            }
            finally
            {
                messenger.StopListening();
            }
        }

        [Fact]
        public void FailedWriteLeavesNoWaitForLaterReplies()
        {
            var messenger = new CmdMessenger();
            // These sends fail as timeouts before StartListening. The callbacks that fire later
            // show that these failed sends left no pending wait behind to swallow the echoed
            // replies.
            Assert.Throws<TimeoutException>(() => messenger.SendCommand(new AsciiOutputCommand(6, 6, 200)));
            Assert.Throws<TimeoutException>(() => messenger.SendCommand(new BinaryOutputCommand(140, 140, 200)));
            Assert.True(messenger.StartListening(Device.Address, 115200));
            try
            {
                var ascii = new ManualResetEvent(false);
                var binary = new ManualResetEvent(false);
                messenger.Attach(6, cmd => ascii.Set());
                messenger.Attach(140, cmd => binary.Set());

                messenger.SendCommandAscii(6);
                messenger.SendCommandBinary(140);

                Assert.True(ascii.WaitOne(1000));
                Assert.True(binary.WaitOne(1000));
            }
            finally
            {
                messenger.StopListening();
            }
        }

        [Fact]
        public void ConnectAndDisconnect()
        {
            var messenger = Connect();
            Assert.True(messenger.Listening);
            Assert.True(messenger.StopListening());
            Assert.False(messenger.Listening);
            Assert.False(new CmdMessenger().StartListening("127.0.0.2", 115200, 300));
        }

        [Fact]
        public void PortListIncludesDeviceFoundBySearch()
        {
            string address = Device.Address;
            // Points the adapter search at the loopback address, where the device answers on UDP,
            // so its address appears among the port names.
            PriteVoSearch.SearchAddress = IPAddress.Loopback;

            Assert.Contains(address, new CmdMessenger().GetPortNames());
        }
    }
}
