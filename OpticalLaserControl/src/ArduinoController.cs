/*
 * Drives a laser controller's microcontroller over a serial link through one CmdMessenger
 * instance. Connect opens the port, and most public methods then build one ASCII or binary
 * command, send it with SendCommand, and turn the reply into a LaserError, a number or a state
 * object. The version-gated methods, GetGlobalState and SendConfigParameters read
 * _firmwareVersion, and only GetVersion fills it, so GetVersion should run after Connect and
 * before them. Unsolicited device messages arrive through callbacks wired in the constructor:
 * debug errors go to a UI message box via the parent window's Dispatcher, and laser errors are
 * raised as ArduinoErrorReceived. ArduinoConfig enters config mode, restarts, streams the whole
 * configuration, restarts again, and reads the CSV and power table back to verify them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using CommandMessenger;
using System.Timers;
using System.Runtime.InteropServices;
using System.Windows.Threading;
namespace OpticalLaserControl
{
	/// <summary>
	/// Calls on the messenger are request/reply: each output command names the reply command ID it
	/// waits for and carries this instance's Timeout. The state readers share CommsErrorCount with
	/// HandleCommsError, so a failed read can reconnect once and retry.
	/// </summary>
	public class ArduinoController
	{
		/// <summary>
		/// Maximum allowable data buffer size between this controller and the Atmel (in bytes)
		/// </summary>
		public const int MaxDataBlockSize = 128;

		#region Public Events
		/// <summary>
		/// Raised from OnLaserError on whatever thread runs the CmdMessenger callbacks, not through
		/// _dispatcher, so subscribers that touch the UI must marshal the call themselves. With no
		/// subscribers the message is simply dropped.
		/// </summary>
		public event EventHandler<LaserErrorEventArgs> ArduinoErrorReceived;
		#endregion Public Events

		#region Public Properties

		/// <summary>
		/// Get the port from which this controller is/was listening
		/// </summary>
		public string Address { get; private set; }

		/// <summary>
		/// Get the Arduino's serial number
		/// </summary>
		public UInt16 SerialNum { get; private set; }

		/// <summary>
		/// Cached value from the last GetVersion that got a well-formed reply. It stays 0 until
		/// then, which makes every firmware check below treat the device as older than 5.1 and pick
		/// the 5.0 binary layouts.
		/// </summary>
		public uint FirmwareVersion => _firmwareVersion;

		/// <summary>
		/// Whether this controller is connected to an Arduino at the specified port
		/// </summary>
		public bool IsConnected { get { return this._cmdMessenger.Listening; } }

		/// <summary>
		/// How long to allow the underlying CmdMessenger to wait for commands/responses
		/// </summary>
		public int Timeout
		{
			get { return _Timeout; }
			set
			{
				// The value can only change while not listening, because Connect passes it to
				// StartListening and every command is built with it. Setting it while connected
				// throws InvalidOperationException.
				if(IsConnected) {
					throw new System.InvalidOperationException();
				}
				this._Timeout = value;
			}
		}
		#endregion Public Properties

		#region Local Variables
		/// <summary>
		/// Owns the serial link. All reply callbacks are attached in the constructor before any
		/// Connect, and Connect/Disconnect start and stop its listening.
		/// </summary>
		private CmdMessenger _cmdMessenger;
		// Used to marshal Invoke calls to the dispatcher; necessary for pushing information
		// to the UI from threads not connected to the UI
		private Dispatcher _dispatcher;

		/// <summary>
		/// Counts link failures handled by HandleCommsError. Successful reads in GetGlobalState,
		/// the other Get...State methods and GetErrorLog reset it to 0. Once it passes 3,
		/// HandleCommsError reports failure even if the reconnect itself worked.
		/// </summary>
		public int CommsErrorCount = 0;

		public List<LDD_State> LDDStates = new List<LDD_State>();
		public List<Stage_State> stageStates = new List<Stage_State>();

		/// <summary>
		/// Milliseconds given to StartListening and to every output command. ReadPowerTable and
		/// ReadCSVFile add 4000 to it for their large binary replies.
		/// </summary>
		private int _Timeout;
		private uint _firmwareVersion;

		// This number is a 'magic number' that is used to enable/disable the arduino's EEPROM
		// It must match the number defined in the Arduino code
		private const UInt16 ConfigModeMagicNum = 0xB38D;

		#endregion Local Variables


		#region Constructors and Destructors
		/// <summary>
		/// Timeout is assigned before any Connect, so the setter's connected check cannot fire
		/// here. parent must not be null, because its Dispatcher is stored for HandleError.
		/// </summary>
		public ArduinoController(Window parent, int timeout = 1000)
		{
			// A WinForms Control is created only to hand to CmdMessenger as its third constructor
			// argument; it is not shown or parented anywhere in this class.
			var notifyControl = new System.Windows.Forms.Control();
			this._cmdMessenger = new CmdMessenger('|', '}', notifyControl);
			Timeout = timeout;
			Address = "";
			AttachCommandCallBacks();
			_dispatcher = parent.Dispatcher;
		}


		/// <summary>
		/// Stops listening when the object is collected without an explicit Disconnect. Disconnect
		/// also logs, so a disconnect log line appears at collection time too.
		/// </summary>
		~ArduinoController()
		{
			Disconnect();
		}
		#endregion Constructors and Destructors

		/// <summary>
		/// Exposes the underlying messenger so callers can send commands that have no wrapper here;
		/// such commands use the same link as every method in this class.
		/// </summary>
		public CmdMessenger GetCmdMsg() { return this._cmdMessenger; }

		#region Private Event Handlers
		private void NewLineReceived(Object sender, BytesEventArgs e)
		{
		}

		private void NewLineSent(Object sender, BytesEventArgs e)
		{
		}
		private void NewByteReceived(Object sender, ReceivedByteEventArgs e)
		{
		}

		/// <summary>
		/// Runs once, from the constructor. The Attach call with no command ID is the fallback for
		/// IDs with no other handler, and OnUnknownCommand ignores those messages.
		/// </summary>
		private void AttachCommandCallBacks()
		{
			this._cmdMessenger.Attach(new CmdMessenger.MessengerCallbackFunction(OnUnknownCommand));
			this._cmdMessenger.Attach((int)Command.Error, new CmdMessenger.MessengerCallbackFunction(OnError));
			this._cmdMessenger.Attach((int)Command.iInfo, new CmdMessenger.MessengerCallbackFunction(OnInfo));
			this._cmdMessenger.Attach((int)Command.iLaserError, new CmdMessenger.MessengerCallbackFunction(OnLaserError));
			// iError messages handled by this callback are consumed by OnAck, which reads and
			// discards one Int16.
			this._cmdMessenger.Attach((int)Command.iError, new CmdMessenger.MessengerCallbackFunction(OnAck));
		}

		private void OnUnknownCommand(InputCommand arguments)
		{
		}

		private void OnError(InputCommand arguments)
		{
			// The whole message is read as a single string argument.
			HandleError(arguments.ReadStringArg());
		}

		private void HandleError(string str)
		{
			// Dispatcher.Invoke runs the logging and the message box on the parent window's UI
			// thread, and it blocks the calling thread until that delegate returns.
			_dispatcher.Invoke(() =>
			{
				// SerialNum is 0 in this text until GetSerialNum has succeeded.
				Logger.Log(LogType.Laser, "[" + SerialNum.ToString() + "].ERROR: " + str, true);
				MuiMessageBox.Show("A debug-mode error has been received from " + SerialNum.ToString() + ": "
					+ Environment.NewLine + str + Environment.NewLine + Environment.NewLine +
					"If you are an end-user, you should not be seeing this message; please request a Release version of this software.",
					MuiMessageBoxPreset.Error);
			});
		}

		private void OnInfo(InputCommand arguments)
		{
			// Info messages are only logged, with no UI work, so no dispatcher hop is made.
			Logger.Log(LogType.Connection, "[" + SerialNum.ToString() + "].INFO: " + arguments.ReadStringArg(), false);
		}

		public void OnAck(InputCommand arguments)
		{
			// The single Int16 argument is read so it is consumed; its value is not used.
			arguments.ReadInt16Arg();
		}

		public void OnLaserError(InputCommand arguments)
		{
			// Arguments must be read in this order, each as UInt16: the error code, then the
			// component type, then the component index. The index therefore ranges 0 to 65535.
			LaserError err = (LaserError)(arguments.ReadUInt16Arg());
			ComponentType type = (ComponentType)(arguments.ReadUInt16Arg());
			int idx = arguments.ReadUInt16Arg();

			ArduinoErrorReceived?.Invoke(this,
				new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.ArduinoUnsolicited, err, type, idx))
			);
		}
		#endregion Private Event Handlers

		#region Public Methods/Functions

		/// <summary>
		/// Attempts to establish a connection with an Arduino via the specified port
		/// </summary>
		/// <param name="portName">The communications port on which to listen</param>
		/// <returns>True if a connection has been established successfully, false otherwise</returns>
		public bool Connect(string portName)
		{
			// Address is stored before the attempt, so HandleCommsError and RestartArduino
			// reconnect to this port even if this first attempt fails.
			Address = portName;
			Logger.Log(LogType.User, "Connecting to arduino at " + Address, false);
			// The baud rate is fixed at 115200. The method returns whatever StartListening
			// reports, and IsConnected afterwards mirrors the messenger's Listening flag.
			return _cmdMessenger.StartListening(portName, 115200, this.Timeout);
		}

		/// <summary>
		/// Disconnects from the Arduino
		/// </summary>
		public void Disconnect()
		{
			Logger.Log(LogType.User, "Disconnecting from arduino at " + Address, false);
			// Address is kept, so a later Connect(Address) reopens the same port.
			_cmdMessenger.StopListening();
		}

		/// <summary>
		/// Get the firmware version (0xMMMmBBBB) running on the Arduino
		/// </summary>
		/// <returns>The version of the firmware running on the Arduino or 0 upon failure</returns>
		public UInt32 GetVersion()
		{
			// The reply is expected under the same Version command ID.
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.Version, (int)Command.Version, this.Timeout);
			Logger.Log(LogType.User, "Command GetVersion set to " + Address, false);
			InputCommand ic = _cmdMessenger.SendCommand(m);
			// A null reply means no answer arrived; the method returns 0 and leaves the cached
			// version unchanged.
			if (ic != null) {
				UInt32 result = ic.ReadUInt32Arg();
				// Arguments left after the UInt32 mean the reply was not a single value, so 0 is
				// returned and the cache stays as it was. For example, a lone reply of 0x06000003
				// is cached and returned, and it later gives majorMinor 0x0600.
				if (((AsciiInputCommand)ic).Available()) {     // No return value
					return 0;
				}
				this._firmwareVersion = result;
				return result;
			}
			return (0);
		}

		/// <summary>
		/// Get the device's serial number
		/// </summary>
		public UInt16 GetSerialNum()
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.xGetSerialNum, (int)Command.xGetSerialNum, this.Timeout);
			Logger.Log(LogType.User, "Command GetSerialNum set to " + Address, false);
			InputCommand ic = _cmdMessenger.SendCommand(m);
			UInt16 ret = 0;
			if (ic != null) {
				ret = ic.ReadUInt16Arg();
			}
			// Throws instead of returning 0 when the reply is missing, has extra arguments, or is
			// 65535, which is treated as a no-answer value.
			if (ic == null || ((AsciiInputCommand)ic).Available() || ret == UInt16.MaxValue) {
				// No return value
				throw new FormatException("Invalid response to GetSerialNum command");
			}
			// A reply of 0 is returned but does not overwrite a SerialNum read earlier.
			if (ret != 0) {
				SerialNum = ret;
			}
			return ret;
		}

		/// <summary>
		/// Closes the link, reconnects to the stored Address and counts the failure. It returns
		/// true only if the reconnect succeeded and this is at most the third failure since the
		/// last successful read. The fourth call (count 4) and later ones return false even when
		/// reconnected, and callers then rethrow.
		/// </summary>
		private bool HandleCommsError()
		{
			Disconnect();
			bool reconnected = Connect(this.Address);

			CommsErrorCount++;
			Logger.Log(LogType.Connection, String.Format("[{0}]CommsErrorCount = {1};  Reconnect okay = {2}", SerialNum, CommsErrorCount, reconnected), true);

			// If we attempt to communicate three times without success, signal an error
			if(CommsErrorCount > 3) {
				return false;
			}
			return reconnected;
		}

		/// <summary>
		/// Pattern shared by the setters below: build an ASCII command whose reply ID is iError,
		/// add the arguments in the order the device reads them, log, send, and cast the first
		/// reply argument to LaserError. A null reply gives NoComm instead of an exception.
		/// </summary>
		public LaserError LDDEnable(int stage, int idx, bool on)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oLDDEnable, (int)Command.iError, this.Timeout);
			m.AddArgument(stage);
			m.AddArgument(idx);
			m.AddArgument(on);
			Logger.Log(LogType.User,
				String.Format("Command LDDEnabled sent to {0} with parameters: Stage: {1}, Index: {2}, On: {3}",
				this.Address, stage, idx, on), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// Same reply handling as LDDEnable. The current is sent as a float with no scaling.
		/// </summary>
		public LaserError SetAmps(int stage, int idx, float amps)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oLDDSetAmps, (int)Command.iError, this.Timeout);
			m.AddArgument(stage);
			m.AddArgument(idx);
			m.AddArgument(amps);
			Logger.Log(LogType.User,
				String.Format("Command SetAmps sent to {0} with parameters: Stage: {1}, Index: {2}, Amps: {3}",
				this.Address, stage, idx, amps), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// Same pattern as LDDEnable, addressing a stage by index only.
		/// </summary>
		public LaserError StageEnable(int idx, bool on)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oStageEnable, (int)Command.iError, this.Timeout);
			m.AddArgument(idx);
			m.AddArgument(on);
			Logger.Log(LogType.User,
				String.Format("Command StageEnable sent to {0} with parameters: Index: {1}, On: {2}",
				this.Address, idx, on), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// Sends the same arguments as StageEnable under the oQueueStageEnable command ID.
		/// </summary>
		public LaserError QueueStageEnable(int idx, bool on)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oQueueStageEnable, (int)Command.iError, this.Timeout);
			m.AddArgument(idx);
			m.AddArgument(on);
			Logger.Log(LogType.User,
				String.Format("Command QueueStageEnable sent to {0} with parameters: Index: {1}, On: {2}",
				this.Address, idx, on), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		public LaserError SetStagePowerPercent(int idx, float powerPercent, bool enable)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oStageSetPowerPercent, (int)Command.iError, this.Timeout);
			m.AddArgument(idx);
			// The percent is scaled to a count where 100 maps to 4096. For example, 50 gives
			// 0.5*4096 = 2048. The cast truncates, so 33.3 gives 1363.97, which becomes 1363.
			// GetStageState reverses this scaling.
			ushort apcPower = (ushort)((powerPercent / 100) * 4096);
			// Only the scaled count goes on the wire; the log below shows the original percent.
			m.AddArgument(apcPower);
			m.AddArgument(enable);
			Logger.Log(LogType.User,
				String.Format("Command SetStagePowerPercent sent to {0} with parameters: Index: {1}, PowerPercent: {2} Enable: {3}",
				this.Address, idx, powerPercent, enable), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null)
			{
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// Single boolean argument, same reply handling as the other setters.
		/// </summary>
		public LaserError SetInterlock(bool set)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oSetInterlock, (int)Command.iError, this.Timeout);
			m.AddArgument(set);
			Logger.Log(LogType.User,
				String.Format("Command SetInterlock sent to {0} with parameters: Set: {1}",
				this.Address, set), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// Single boolean argument, same reply handling as the other setters.
		/// </summary>
		public LaserError EnablePilot(bool on)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oPilotEnable, (int)Command.iError, this.Timeout);
			m.AddArgument(on);
			Logger.Log(LogType.User,
				String.Format("Command EnablePilot sent to {0} with parameters: On: {1}",
				this.Address, on), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// Single boolean argument, same reply handling as the other setters.
		/// </summary>
		public LaserError SetExtCtrlMode(bool on)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oSetExtMode, (int)Command.iError, this.Timeout);
			m.AddArgument(on);
			Logger.Log(LogType.User,
				String.Format("Command SetExtCtrlMode sent to {0} with parameters: On: {1}",
				this.Address, on), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// Single boolean argument, same reply handling as the other setters.
		/// </summary>
		public LaserError EnableAPC(bool on)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oAPCEnable, (int)Command.iError, this.Timeout);
			m.AddArgument(on);
			Logger.Log(LogType.User,
				String.Format("Command EnableApc sent to {0} with parameters: On: {1}",
				this.Address, on), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// The code is sent as a UInt32 after the sensor index.
		/// </summary>
		public LaserError SensorClearError(int idx, UInt32 code)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oSensorClearError, (int)Command.iError, this.Timeout);
			m.AddArgument(idx);
			m.AddArgument(code);
			Logger.Log(LogType.User,
				String.Format("Command SensorClearError sent to {0} with parameters: Index: {1} Code: {2}",
				this.Address, idx, code), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// val is sent as a raw float, unlike the percent scaling in SetStagePowerPercent.
		/// </summary>
		public LaserError SetAuxAnalogOut(float val)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oSetAuxAnalogOut, (int)Command.iError, this.Timeout);
			m.AddArgument(val);
			Logger.Log(LogType.User,
				String.Format("Command SetAuxAnalogOut sent to {0} with parameters: Value: {1}",
				this.Address, val), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// Arguments go out in this order: the on flag, then period as UInt32, then duty as UInt16.
		/// </summary>
		public LaserError SetAuxPwmVals(bool on, UInt32 period, UInt16 duty)
		{
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oSetAuxPwmOut, (int)Command.iError, this.Timeout);
			m.AddArgument(on);
			m.AddArgument(period);
			m.AddArgument(duty);
			Logger.Log(LogType.User,
				String.Format("Command SetAuxPwmVals sent to {0} with parameters: On: {1} Period: {2} Duty: {3}",
				this.Address, on, period, duty), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadInt16Arg());
			}
			return err;
		}

		public UInt32 GetSystemOnTime()
		{
			// majorMinor is the top 16 bits of the cached version, and only 0x0501 and above pass.
			// With no prior GetVersion the cache is 0, so this throws NotSupportedException.
			if ((this._firmwareVersion >> 16) < 0x0501)
				throw new NotSupportedException("Cannot get ontime for laser with fimrware less than 5.1");

			AsciiOutputCommand m = new AsciiOutputCommand((int)Command.xGetSystemOnTime, (int)Command.xGetSystemOnTime, this.Timeout);
			Logger.Log(LogType.User, "Command GetSystemOnTime sent to " + Address, false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			UInt32 ret = 0;
			if (ic != null) {
				ret = ic.ReadUInt32Arg();
			}
			// UInt32.MaxValue is treated as a no-answer marker, and leftover arguments mean the
			// reply did not have the expected shape.
			if (ic == null || ((AsciiInputCommand)ic).Available() || ret == UInt32.MaxValue) {
				// No return value
				throw new FormatException("Invalid response to GetSystemOnTime command");
			}
			return ret;
		}

		/// <summary>
		/// Same 5.1 gate as GetSystemOnTime. Here the reply is read as UInt16, not Int16, before
		/// the cast to LaserError.
		/// </summary>
		public LaserError AddSystemOnTime(UInt32 toAdd)
		{
			if ((this._firmwareVersion >> 16) < 0x0501)
				throw new NotSupportedException("Cannot get ontime for laser with fimrware less than 5.1");

			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oAddSystemOnTime, (int)Command.iError, this.Timeout);
			m.AddArgument(toAdd);
			Logger.Log(LogType.User,
				String.Format("Command AddSystemOnTime sent to {0} with parameters: ToAdd: {1}",
				this.Address, toAdd), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadUInt16Arg());
			}
			return err;
		}

		public LaserError SetPowerLock(bool on)
		{
			// Gated at 0x0502. The reply is read as UInt16.
			if ((this._firmwareVersion >> 16) < 0x0502)
				throw new NotSupportedException("Cannot enable powerlock on a laser running firmware less than 5.2");
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oSetPowerLock, (int)Command.iError, this.Timeout);
			m.AddArgument(on);
			Logger.Log(LogType.User,
				String.Format("Command SetPowerLock sent to {0} with parameters: On: {1}",
				this.Address, on), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadUInt16Arg());
			}
			return err;
		}

		public LaserError SetTPCEnable(bool on)
		{
			// Gated at 0x0600, like the other TPC methods, which also read the reply as UInt16.
			if ((this._firmwareVersion >> 16) < 0x0600)
				throw new NotSupportedException("Cannot enable TPC on a laser running firmware less than 6.0");
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oSetTPCEnable, (int)Command.iError, this.Timeout);
			m.AddArgument(on);
			Logger.Log(LogType.User,
				String.Format("Command SetTPCEnable sent to {0} with parameters: On: {1}",
				this.Address, on), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadUInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// The command carries no arguments; only the gate and the reply matter.
		/// </summary>
		public LaserError TPCShutter()
		{
			if ((this._firmwareVersion >> 16) < 0x0600)
				throw new NotSupportedException("Cannot shutter TPC on a laser running firmware less than 6.0");
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oTPCShutter, (int)Command.iError, this.Timeout);
			Logger.Log(LogType.User,
				String.Format("Command TPCShutter sent to {0}", this.Address), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadUInt16Arg());
			}
			return err;
		}

		/// <summary>
		/// Steps run in a fixed order and each returns its error on failure: config mode on,
		/// restart, send every parameter block (which ends by leaving config mode), restart again,
		/// read global state, then read back and compare the CSV and the power table. A verify
		/// mismatch throws IOException instead of returning.
		/// </summary>
		public LaserError ArduinoConfig(List<Chip_CV> ChipVals,
			List<LDD_CV> LDDVals, G_CV_6_0 GVals, List<Sensor_CV> SensorVals,
			PowerCorrectionFactors[] CorrectionTable, Stream CsvFile)
		{
			Logger.Log(LogType.Connection, "ArduinoConfig() start.", false);
			LaserError le = LaserError.Other;

			// Config mode is switched on with the magic number and true. A TimeoutException
			// becomes NoComm; other exceptions propagate.
			AsciiOutputCommand c = new AsciiOutputCommand((int)Command.oConfigMode, (int)Command.iError, this.Timeout);
			c.AddArgument(ConfigModeMagicNum);
			c.AddArgument(true);
			Int16 res;
			try {
				res = _cmdMessenger.SendCommand(c).ReadInt16Arg();
			} catch (TimeoutException) {
				return LaserError.NoComm;
			}
			le = (LaserError)res;
			if (res != (int)LaserError.OK) {
				return le;
			}
			Logger.Log(LogType.Connection, "ConfigMode command successful.", false);

			// The first restart must return OK before any parameter is sent; RestartArduino also
			// reconnects to Address.
			le = RestartArduino();
			if (le != LaserError.OK) {
				return le;
			}

			le = SendConfigParameters(ChipVals, LDDVals, GVals, SensorVals, CorrectionTable, CsvFile);
			if (le != LaserError.OK) {
				return le;
			}
			// Second restart after the commit; the reads that follow run on the fresh connection.
			le = RestartArduino();
			if(le != LaserError.OK) {
				return le;
			}

			// End of config function, read back data to verify
			GState gs;
			try {
				// retry is true, so one reconnect is allowed. Any exception that still escapes
				// becomes Other instead of propagating.
				gs = GetGlobalState(true);
				Logger.Log(LogType.Firmware, "Get Global Status command successful.", false);
			} catch {
				Logger.Log(LogType.Firmware, "Get Global Status command failed.", false);
				return LaserError.Other;
			}

			// The readback goes to temp.csv under the common application data folder. If that file
			// cannot be opened for access or missing-directory reasons, an in-memory stream is
			// used instead; other exceptions propagate.
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMEREN", "temp.csv");
			Stream tempcsv;
			try {
				tempcsv = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException || ex is DirectoryNotFoundException) {
				tempcsv = new MemoryStream();
			}
			// ReadCSVFile writes at the stream's current position, which is 0 for a freshly
			// created or new stream.
			int count = ReadCSVFile(tempcsv);
			Logger.Log(LogType.Firmware, "Read in CSV file from MCU, " + count + " bytes.", false);
			// Both streams are rewound, because ReadCSVFile left tempcsv at its end and
			// SendConfigParameters read CsvFile to its end.
			tempcsv.Position = 0;
			CsvFile.Position = 0;
			// Compares byte by byte and stops at the first difference or when either stream
			// returns -1. Equal streams end with a == b == -1. If 300 bytes were sent but 299 came
			// back, a is -1 while b is the last sent byte, so the check below throws.
			int a = 0, b = 1;
			do {
				a = tempcsv.ReadByte();
				b = CsvFile.ReadByte();
			}
			while((a == b) && (a != -1) && (b != -1));
			// Only tempcsv is closed; CsvFile stays open and remains the caller's to close.
			tempcsv.Close();
			if(a != b) {
				throw new System.IO.IOException("CSV file write verify failed.");
			}
			Logger.Log(LogType.Firmware, "CSV data verified OK.", false);

			// All 4096 entries are compared field by field, and the first difference throws. Both
			// tables must therefore hold at least 4096 entries.
			PowerCorrectionFactors[] correctionCheck = ReadPowerTable();
			Logger.Log(LogType.Firmware, "Read in Power Correction Table from MCU.", false);
			for (int i = 0; i < 4096; i++) {
				if (correctionCheck[i].AmpsToPercentPower != CorrectionTable[i].AmpsToPercentPower ||
					correctionCheck[i].PercentPowerToAmps != CorrectionTable[i].PercentPowerToAmps ||
					correctionCheck[i].PowerSensorRawToPercentPower != CorrectionTable[i].PowerSensorRawToPercentPower ||
					correctionCheck[i].Unused != CorrectionTable[i].Unused) {
					throw new System.IO.IOException("PowerCorrectionTable write verify failed.");
				}
			}
			Logger.Log(LogType.Firmware, "PowerCorrectionTable data verified OK.", false);
			// Even with all data verified, a NeedInit error in the global state makes the call
			// return Other.
			if(gs.Error.Err != LaserError.NeedInit) {
				return LaserError.OK;
			}
			else {
				return LaserError.Other;
			}
		}

		/// <summary>
		/// Reads the whole table in one binary reply, with 4000 ms added to Timeout. The received
		/// byte count is only logged next to 4096 times the entry size; the loop reads exactly 4096
		/// entries either way.
		/// </summary>
		public PowerCorrectionFactors[] ReadPowerTable()
		{
			PowerCorrectionFactors[] powers = new PowerCorrectionFactors[4096];
			BinaryOutputCommand c = new BinaryOutputCommand((int)Command.xReadPowerTableBinary, (int)Command.xReadPowerTableBinary, this.Timeout + 4000);
			BinaryInputCommand bin = (BinaryInputCommand)_cmdMessenger.SendCommand(c);
			int byte_count = bin.Bytes.Length;
			int expected_size = 4096 * Marshal.SizeOf(powers[0]);
			Logger.Log(LogType.Connection, "Read Power Corrrection Table from MCU, " + byte_count + " bytes, expected " + expected_size, false);

			for (int i = 0; i < 4096; i++) {
				powers[i] = bin.ReadArg<PowerCorrectionFactors>();
			}
			return powers;
		}

		/// <summary>
		/// Writes every byte of the binary reply to f at its current position and returns the byte
		/// count. Rewinding and closing f are left to the caller. The timeout gets the same 4000 ms
		/// extension as ReadPowerTable.
		/// </summary>
		public int ReadCSVFile(Stream f)
		{
			BinaryOutputCommand c = new BinaryOutputCommand((int)Command.xReadCsvFileBinary, (int)Command.xReadCsvFileBinary, this.Timeout + 4000);
			BinaryInputCommand bin = (BinaryInputCommand)_cmdMessenger.SendCommand(c);
			f.Write(bin.Bytes, 0, bin.Bytes.Length);
			return bin.Bytes.Length;
		}

		/// <summary>
		/// Restart the Arduino.  Will also re-establish communications
		/// </summary>
		LaserError RestartArduino()
		{
			// The restart carries the same magic number as config mode. A missing reply is not
			// turned into NoComm here, unlike the setters.
			AsciiOutputCommand c = new AsciiOutputCommand((int)Command.oRestartMcu, (int)Command.iError, this.Timeout);
			c.AddArgument(ConfigModeMagicNum);
			Int16 res = _cmdMessenger.SendCommand(c).ReadInt16Arg();
			LaserError le = (LaserError)res;
			if (res != (int)LaserError.OK) {
				return le;
			}
			Logger.Log(LogType.Connection, "Restarted MCU.", false);
			// After an OK reply the link is closed. The code waits a fixed 1000 ms for the device
			// to come back, then reopens Address; only a failed reopen gives NoComm.
			Disconnect();
			Thread.Sleep(1000);
			if(!Connect(this.Address)) {
				return LaserError.NoComm;
			}
			Logger.Log(LogType.Connection, "MCU re-connect successful.", false);
			return LaserError.OK;
		}

		/// <summary>
		/// Returns true only when a reply arrives and its UInt32 exactly matches configID. No reply
		/// gives false.
		/// </summary>
		public bool VerifyConfigID(UInt32 configID)
		{
			InputCommand ic = _cmdMessenger.SendCommand(
				new AsciiOutputCommand((int)Command.xGetConfigID, (int)Command.xGetConfigID, this.Timeout));

			return ic != null && configID == ic.ReadUInt32Arg();
		}

		/// <summary>
		/// Each block is sent as its own binary command, and the code waits for an iError reply
		/// after each one. The first non-OK reply is logged and returned, so later blocks are not
		/// sent. Empty lists send nothing for their block, and the final config-mode-off command is
		/// what the log treats as the EEPROM write.
		/// </summary>
		LaserError SendConfigParameters(List<Chip_CV> ChipVals,
			List<LDD_CV> LDDVals, G_CV_6_0 GVals, List<Sensor_CV> SensorVals,
			PowerCorrectionFactors[] CorrectionTable, Stream CsvFile)
		{
			LaserError le = LaserError.Other;

			for (int i = 0; i < ChipVals.Count; i++) {
				BinaryOutputCommand c = new BinaryOutputCommand((int)Command.oConfigChip, (int)Command.iError, this.Timeout);
				c.AddArgument(ChipVals[i]);
				Int16 res = _cmdMessenger.SendCommand(c).ReadInt16Arg();
				le = (LaserError)res;
				if (res != (int)LaserError.OK) {
					Logger.Log(LogType.Firmware, "Error received while Sending Chips: " + FullLaserError.GetErrorStr(le), false);
					return le;
				}
			}
			Logger.Log(LogType.Firmware, "Sent " + ChipVals.Count + " Chips to MCU.", false);

			BinaryOutputCommand cmd = new BinaryOutputCommand((int)Command.oConfigGlobal, (int)Command.iError, this.Timeout);
			// The global block layout follows the cached firmware version: 0x0600 and above sends
			// G_CV_6_0 whole, 0x0502 to 0x05FF sends the 5.2 form, and anything lower sends the
			// 5.0 form. For example, 0x05020000 >> 16 = 0x0502 selects GetCV_5_2.
			uint majorMinor = this._firmwareVersion >> 16;
			if (majorMinor >= 0x0600) {
				Logger.Debug(GVals.PyroHighRange.ToString());
				cmd.AddArgument(GVals);
			} else if(majorMinor >= 0x0502) {
				cmd.AddArgument(GVals.GetCV_5_2());
			} else {
				cmd.AddArgument(GVals.GetCV_5_0());
			}
			Int16 resp = _cmdMessenger.SendCommand(cmd).ReadInt16Arg();
			le = (LaserError)resp;
			if (resp != (int)LaserError.OK) {
				Logger.Log(LogType.Firmware, "Error received while Sending Globals: " + FullLaserError.GetErrorStr(le), false);
				return le;
			}
			Logger.Log(LogType.Firmware, "Sent Global params to MCU.", false);

			for (int i = 0; i < SensorVals.Count; i++) {
				BinaryOutputCommand c = new BinaryOutputCommand((int)Command.oConfigSensor, (int)Command.iError, this.Timeout);
				c.AddArgument(SensorVals[i]);
				Int16 res = _cmdMessenger.SendCommand(c).ReadInt16Arg();
				le = (LaserError)res;
				if (res != (int)LaserError.OK) {
					Logger.Log(LogType.Firmware, "Error received while Sending Sensors: " + FullLaserError.GetErrorStr(le), false);
					return le;
				}
			}
			Logger.Log(LogType.Firmware, "Sent " + SensorVals.Count + " Sensors to MCU.", false);

			for (int i = 0; i < LDDVals.Count; i++) {
				BinaryOutputCommand c = new BinaryOutputCommand((int)Command.oConfigLDD, (int)Command.iError, this.Timeout);
				c.AddArgument(LDDVals[i]);
				Int16 res = _cmdMessenger.SendCommand(c).ReadInt16Arg();
				le = (LaserError)res;
				if (res != (int)LaserError.OK) {
					Logger.Log(LogType.Firmware, "Error received while Sending LDDs: " + FullLaserError.GetErrorStr(le), false);
					return le;
				}
			}
			Logger.Log(LogType.Firmware, "Sent " + LDDVals.Count + " LDDs to MCU.", false);

			// Each power table command packs as many whole entries as fit in MaxDataBlockSize. For
			// example, if an entry marshals to 16 bytes, ItemsPerBlock is 128/16 = 8 and numChunks
			// is 4096/8 = 512, covering entries 0 to 4095.
			int PowerTableItemSize = Marshal.SizeOf(CorrectionTable[0]);
			int ItemsPerBlock = MaxDataBlockSize / PowerTableItemSize;
			int numChunks = 4096 / ItemsPerBlock;
			for (int i = 0; i < numChunks; i++) {
				BinaryOutputCommand c = new BinaryOutputCommand((int)Command.oConfigPowerTableBinary, (int)Command.iError, this.Timeout);
				for (int j = 0; j < ItemsPerBlock; j++) {
					// The index i*ItemsPerBlock + j walks the table in order, one block per chunk.
					c.AddArgument(CorrectionTable[i * ItemsPerBlock + j]);
				}
				Int16 res = _cmdMessenger.SendCommand(c).ReadInt16Arg();
				le = (LaserError)res;
				if (res != (int)LaserError.OK) {
					Logger.Log(LogType.Firmware, "Error received while Sending PowerTable: " + FullLaserError.GetErrorStr(le), false);
					return le;
				}
			}
			Logger.Log(LogType.Firmware, "Sent Power Correction Table to MCU in " + numChunks + " " + MaxDataBlockSize + "-byte chunks.", false);

			// The CSV goes out from the start of the stream in blocks of up to 128 bytes, and only
			// count bytes of the buffer are sent. A 300-byte file gives blocks of 128, 128 and 44,
			// so j_chunks ends at 3. An empty stream sends nothing.
			byte[] dataBlock = new byte[MaxDataBlockSize];
			int count;
			int j_chunks = 0;
			CsvFile.Position = 0;
			while ((count = CsvFile.Read(dataBlock, 0, MaxDataBlockSize)) > 0)
			{
				BinaryOutputCommand c = new BinaryOutputCommand((int)Command.oConfigCsvFileBinary, (int)Command.iError, this.Timeout);
				c.AddArgument(dataBlock, count);
				Int16 res = _cmdMessenger.SendCommand(c).ReadInt16Arg();
				le = (LaserError)res;
				if (res != (int)LaserError.OK) {
					Logger.Log(LogType.Firmware, "Error received while Sending CSV: " + FullLaserError.GetErrorStr(le), false);
					return le;
				}
				j_chunks++;
			}
			Logger.Log(LogType.Firmware, "Sent CSV file to MCU in " + j_chunks + " " + MaxDataBlockSize + "-byte chunks.", false);

			// Config mode is switched off with the magic number and false; this command's OK reply
			// ends the write sequence.
			AsciiOutputCommand d = new AsciiOutputCommand((int)Command.oConfigMode, (int)Command.iError, this.Timeout);
			d.AddArgument(ConfigModeMagicNum);
			d.AddArgument(false);
			Int16 commitResp = _cmdMessenger.SendCommand(d).ReadInt16Arg();
			le = (LaserError)commitResp;
			if (commitResp != (int)LaserError.OK) {
				Logger.Log(LogType.Firmware, "Error received while writing to EEPROM: " + FullLaserError.GetErrorStr(le), false);
				return le;
			}
			Logger.Log(LogType.Firmware, "Finalized configuration write to EEPROM.", false);       
			return LaserError.OK;
		}

		public LaserError SetTPCField(byte field, UInt16 value)
		{
			// Sends the field number as a byte and the value as a UInt16. Gated at 0x0600; the
			// reply is read as UInt16.
			if ((this._firmwareVersion >> 16) < 0x0600)
				throw new NotSupportedException("Cannot SetTPCField on laser running firmware less than 6.0");
			AsciiOutputCommand m =
				new AsciiOutputCommand((int)Command.oSetTPCField, (int)Command.iError, this.Timeout);
			m.AddArgument(field);
			m.AddArgument(value);
			Logger.Log(LogType.User,
				String.Format("Command SetTPCField sent to {0} with parameters: Field: {1}, Value: {2}",
				this.Address, field, value), false);

			InputCommand ic = _cmdMessenger.SendCommand(m);
			LaserError err = LaserError.NoComm;
			if (ic != null) {
				err = (LaserError)(ic.ReadUInt16Arg());
			}
			return err;
		}

		public LaserError SetTPCField(TPCField tf, UInt16 value)
		{
			// Enum overload. The field is cast to byte, so its value must fit in 0 to 255.
			return this.SetTPCField((byte)tf, value);
		}

		/// <summary>
		/// Firmware below 6.0 throws before the try. On a TimeoutException or IOException with
		/// retry true, HandleCommsError reconnects and the read is repeated once with retry false.
		/// A second failure, or a failed reconnect, rethrows the original exception. A success here
		/// does not reset CommsErrorCount.
		/// </summary>
		public UInt16 GetTPCField(byte field, bool retry = true)
		{
			UInt16 ret = 0;
			if ((this._firmwareVersion >> 16) < 0x0600)
				throw new NotSupportedException("Cannot GetTPCField on laser running firmware less than 6.0");
			try {
				AsciiOutputCommand m =
					new AsciiOutputCommand((int)Command.xGetTPCField, (int)Command.xGetTPCField, this.Timeout);
				m.AddArgument(field);
				ret = this._cmdMessenger.SendCommand(m).ReadUInt16Arg();
			} catch(Exception ex) when (ex is TimeoutException || ex is IOException) {
				Logger.Log(LogType.Firmware, String.Format("Failed to read TPC Field {0}", field), true);
				if(!retry || !HandleCommsError())
					throw;
				return GetTPCField(field, false);
			}
			return ret;
		}

		public UInt16 GetTPCField(TPCField tf)
		{
			// The field is cast to byte, and the default retry of true applies.
			return this.GetTPCField((byte) tf);
		}

		/// <summary>
		/// The reply layout is chosen from the cached version, the same way as in
		/// SendConfigParameters. A successful read resets CommsErrorCount. A timeout or IO error
		/// triggers one reconnect and one retry with retry false, and a further failure rethrows;
		/// other exception types pass straight out.
		/// </summary>
		public GState GetGlobalState(bool retry = true)
		{
			GState gstate = new GState();
			try {
				BinaryInputCommand gs = (BinaryInputCommand)_cmdMessenger.SendCommand(
					new BinaryOutputCommand((int)Command.xGetGlobalStateBinary, (int)Command.xGetGlobalStateBinary, this.Timeout));
				uint majorMinor = this._firmwareVersion >> 16;
				if (majorMinor >= 0x0600) {
					gstate = new GState(gs.ReadArg<GStateBin6_0>());
				}
				else if(majorMinor >= 0x0502) {
					gstate = new GState(gs.ReadArg<GStateBin5_2>());
				}
				else {
					gstate = new GState(gs.ReadArg<GStateBin5_0>());
				}
				CommsErrorCount = 0;
			} catch (Exception ex) when (ex is TimeoutException || ex is IOException) {
				Logger.Log(LogType.Firmware, String.Format("Failed to GetGlobalState: {0} (retry={1})", ex.Message, retry), true);
				if(!retry) {
					throw;
				}
				if(!HandleCommsError()) {
					throw;
				}
				return GetGlobalState(false);
			}
			return gstate;
		}

		/// <summary>
		/// Stage and index are sent as single bytes, so values above 255 are truncated, and 256
		/// becomes 0. Retry and CommsErrorCount handling are the same as in GetGlobalState.
		/// </summary>
		public LDD_State GetLDDState(int stage, int idx, bool retry = true)
		{
			LDD_StateBin d = new LDD_StateBin();
			BinaryOutputCommand c = new BinaryOutputCommand((int)Command.xGetLDDStateBinary, (int)Command.xGetLDDStateBinary, this.Timeout);
			c.AddArgument((byte)stage);
			c.AddArgument((byte)idx);
			try {
				d = ((BinaryInputCommand)_cmdMessenger.SendCommand(c)).ReadArg<LDD_StateBin>();
				CommsErrorCount = 0;
			} catch (Exception ex) when (ex is TimeoutException || ex is IOException) {
				Logger.Log(LogType.Firmware, String.Format("Failed to GetLDDState({0},{1}): {2} (retry={3})",
					stage, idx, ex.Message, retry), true);
				if(!retry) {
					throw;
				}
				if(!HandleCommsError()) {
					throw;
				}
				return GetLDDState(stage, idx, false);
			}
			return new LDD_State(d);
		}

		public Stage_State GetStageState(int idx, bool retry = true)
		{
			Stage_StateBin d = new Stage_StateBin();
			BinaryOutputCommand c = new BinaryOutputCommand((int)Command.xGetStageStateBinary, (int)Command.xGetStageStateBinary, this.Timeout);
			c.AddArgument((byte)idx);
			try {
				d = ((BinaryInputCommand)_cmdMessenger.SendCommand(c)).ReadArg<Stage_StateBin>();
				CommsErrorCount = 0;
			} catch (Exception ex) when (ex is TimeoutException || ex is IOException) {
				Logger.Log(LogType.Firmware, String.Format("Failed to GetStageStage({0}): {1} (retry={2})", idx, ex.Message, retry), true);
				if(!retry) {
					throw;
				}
				if(!HandleCommsError()) {
					throw;
				}
				return GetStageState(idx, false);
			}
			// The power count is converted back to a percent, so 2048 gives 2048/4096*100 = 50.0.
			// IsHwEnabled is true for any nonzero byte.
			Stage_State res = new Stage_State {
				Error = (LaserError)d.Error,
				LDDCount = d.LDDCount,
				LDDEnabledCount = d.LDDEnabledCount,
				IsHwEnabled = d.IsHwEnabled != 0,
				PowerPercent = (float) ((d.PowerPercent / 4096D) * 100D)
			};
			return res;
		}

		public Sensor_State GetSensorState(int idx, bool retry = true)
		{
			// Same retry pattern as GetStageState, except that building the command is inside the
			// try.
			Sensor_StateBin d = new Sensor_StateBin();
			try {
				BinaryOutputCommand c = new BinaryOutputCommand((int)Command.xGetSensorStateBinary, (int)Command.xGetSensorStateBinary, this.Timeout);
				c.AddArgument((byte)idx);
				d = ((BinaryInputCommand)_cmdMessenger.SendCommand(c)).ReadArg<Sensor_StateBin>();
				CommsErrorCount = 0;
			} catch (Exception ex) when (ex is TimeoutException || ex is IOException) {
				Logger.Log(LogType.Firmware, String.Format("Failed to GetSensorState({0}): {1} (retry={2})", idx, ex.Message, retry), true);
				if(!retry) {
					throw;
				}
				if(!HandleCommsError()) {
					throw;
				}
				return GetSensorState(idx, false);
			}
			Sensor_State res = new Sensor_State {
				Err = (LaserError)d.Err,
				Val = d.Val
			};
			return res;
		}

		/// <summary>
		/// When the firmware is older than 6.0.3, the method returns a message string instead of
		/// throwing. On success the text holds the current error index, a comma-separated header,
		/// and one line per log entry.
		/// </summary>
		public string GetErrorLog(bool retry = true)
		{
			// The version is 0xMMMmBBBB, so 6.0.3 is compared in that same layout.
			if (this._firmwareVersion < ((6u << 24) | (0 << 16) | 3))
				return "Cannot GetErrorLog on laser running firmware less than 6.0.3";
			ErrorLogBin d = new ErrorLogBin();
			try {
				BinaryOutputCommand c = new BinaryOutputCommand((int)Command.xReadErrorLogBinary, (int)Command.xReadErrorLogBinary, this.Timeout);
				d = ((BinaryInputCommand)_cmdMessenger.SendCommand(c)).ReadArg<ErrorLogBin>();
				CommsErrorCount = 0;
			} catch (Exception ex) when (ex is TimeoutException || ex is IOException) {
				Logger.Log(LogType.Firmware, "Failed to GetErrorLog(): " + ex.Message, true);
				if(!retry || !HandleCommsError()) {
					throw;
				}
				return GetErrorLog(false);
			}

			// A read that succeeded resets CommsErrorCount before the log is formatted.
			ErrorLogList list = new ErrorLogList(d);
			StringBuilder str = new StringBuilder();
			str.Append(String.Format("Error Index\n{0}\n\n", list.ErrorIndex));
			str.Append("Error Index,Component Type,Index,Error,Error Str\n");
			// Exactly 50 entries are formatted, so ErrorLogList.Log must hold at least 50. Each
			// line gives the entry index, component type, component index, error code and the
			// error's text.
			for(int i = 0; i < 50; i++) {
				byte entryIndex = list.Log[i].Index;
				FullLaserError err = list.Log[i].Error;
				string errstr = FullLaserError.GetErrorStr(list.Log[i].Error.Err);
				str.Append(String.Format("{0},{1},{2},{3},{4}\n", entryIndex, err.CType, err.Idx, err.Err, errstr));
			}

			return str.ToString();
		}
		#endregion Public Methods/Functions
	}
}
