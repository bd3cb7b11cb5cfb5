/*
 * Wraps one laser controller reached over a serial link through an ArduinoController, and exposes
 * its state as bindable properties for the UI. Connect opens the link, checks the firmware, reads
 * the controller's CSV configuration into a Data model, and hooks component error events so they
 * are re-raised as LaserErrored. After that, EnableTimer starts a DispatcherTimer whose ticks poll
 * the global state, sensors, stages and LDDs in turn, and an optional second timer that polls the
 * pyrometer for the TPC windows. Property setters send commands first and change local state only
 * when the controller answers OK; failures are logged and raised through LaserErrored.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using OpticalLaserControl.Windows;

namespace OpticalLaserControl
{
    /// <summary>
    /// Wrapper class for controlling the laser
    /// </summary>
    public class LaserController : ControllerBase
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LaserController" /> class.
        /// </summary>
        /// <param name="parent">The parent window is usually the MainWindow.</param>
        /// <param name="address">The COM port of the laser.</param>
        /// <param name="index">The index is from the UI of the laser.</param>
        public LaserController(Window parent, string address, int index)
        {
            // Starts from a pessimistic state (interlock active, status Error) until the first
            // global state poll replaces it; neither timer is started here, only by EnableTimer.
            _parent = parent;
            SerialNumber = 0;
            FirmwareVersion = 0;
            _laserEnabled = false;
            InterlockActive = true;
            _pilotLightEnabled = false;
            Index = index;
            ToolTip = "test";
            InterlockStatus = InterlockStatus.Software;
            LaserStatus = LaserStatus.Error;

            UpdateTimer = new DispatcherTimer();
            TPCTimer = new DispatcherTimer();
            TPCState = new GTPCState();

            // Data wraps the same ArduinoController instance, so component objects and this class
            // share one connection.
            _arduino = new ArduinoController(parent, 1000);
            Address = address;
            _data = new Data(_arduino);

            // Both timers are DispatcherTimers, so their ticks, and the UI windows they update,
            // run on the dispatcher thread.
            UpdateTimer.Tick += UpdateTimer_Tick;
            TPCTimer.Tick += TPCTimer_Tick;
            // Subscribes to its own error event so that any error raised here or forwarded from a
            // component can react on the auxiliary outputs.
            LaserErrored += LaserController_LaserErrored;

            enabledRecent = false;
            _enableTimer.Elapsed += EnableTimer_Elapsed;
        }

        ~LaserController()
        {
            LaserErrored -= LaserController_LaserErrored;
        }

        /// <summary>
        /// Reacts to errors by switching off the auxiliary analog output and its PWM; it does
        /// nothing when the configuration has no auxiliary outputs.
        /// </summary>
        private void LaserController_LaserErrored(object sender, LaserErrorEventArgs e)
        {
            if (Data.AuxOutputs == null)
            {
                return;
            }

            // Global errors are treated as Stage0 errors, so both take the shutdown path below.
            var componentType = e.Err.CType == ComponentType.Global ? ComponentType.Stage0 : e.Err.CType;
            // Ignores errors that carry an Idx other than 0xFF when the component type's numeric
            // value is at least StageCount - 1; with StageCount 2 that threshold is 1.
            if ((e.Err.Idx != 0xFF) && ((int)componentType >= Data.StageCount - 1))
            {
                return;
            }

            // An error occured with the analog in.  Likely INP2 (A5) has been 
            // disconnected.  Disable the output to prevent excess current out 
            // of the laser. 
            if (componentType == ComponentType.Stage0)
            {
                Data.AuxOutputs.AnalogSetPointDisplay = 0;
                Data.AuxOutputs.PwmEnabledDisplay = false;
            }
        }

        #endregion

        #region Private Variables

        /// <summary>
        /// Drives the round-robin poll in UpdateTimer_Tick; its interval is set in EnableTimer.
        /// </summary>
        private DispatcherTimer UpdateTimer;
        private DispatcherTimer TPCTimer;
        /// <summary>
        /// Which group of components the next UpdateTimer tick refreshes; EnableTimer resets it to
        /// Global.
        /// </summary>
        public UpdateStage Updating;
        private Window _parent;

        private uint _firmwareVersion;
        private string _address;
        private ArduinoController _arduino;
        private Data _data;

        /// <summary>
        /// These backing fields are written directly by UpdateLaser from polled state, which avoids
        /// the setters and therefore avoids sending commands back to the controller.
        /// </summary>
        private bool _apcEnabled;
        private bool _powerLockEnabled;
        private double _powerLockValue;
        private bool _tpcOpen;
        private bool _ttgwOpen;
        private bool _tpcEnabled;

        #endregion

        #region Properties

        /// <summary>
        /// Position within the collection the current update stage walks; the Sensors, LDDs and
        /// detailed Stages passes count down from Count - 1 to 0.
        /// </summary>
        private int UpdateIndex { get; set; }

        private string _statusErrorMessage;

        public string StatusErrorMessage
        {
            get { return _statusErrorMessage; }
            set
            {
                _statusErrorMessage = value;
                OnPropertyChanged(nameof(StatusErrorMessage));
            }
        }

        /// <summary>
        /// Changing detail visibility restarts polling through EnableTimer(true), because the
        /// interval and the set of components polled depend on it.
        /// </summary>
        public override bool DetailsVisible
        {
            get { return base.DetailsVisible; }
            set
            {
                base.DetailsVisible = value;
                EnableTimer(true);
            }
        }

        public GTPCState TPCState { get; set; }

        /// <summary>
        /// Last global state received; UpdateLaser stops early when a new poll returns a state
        /// equal to this one.
        /// </summary>
        private GState CurrentState;

        /// <summary>
        /// Non-null only while the window is open; the Closing handlers set these back to null.
        /// </summary>
        public TPCWindow tpcWindow;
        public TempTimeGraphWindow ttgw;

        /// <summary>
        /// The tick cycle runs Global, then Sensors, then Stages, then LDDs, and then back to
        /// Global.
        /// </summary>
        public enum UpdateStage
        {
            Global,
            Sensors,
            LDDs,
            Stages,
            TPC
        }

        public override bool ChildrenVisible => false;

        /// <summary>
        /// Packed version number; Connect checks only its upper 16 bits for compatibility.
        /// </summary>
        public uint FirmwareVersion
        {
            get => _firmwareVersion;
            private set
            {
                _firmwareVersion = value;
                OnPropertyChanged("FirmwareVersion");
            }
        }

        public string Address
        {
            get => _address;
            private set => _address = value;
        }

        public ArduinoController Arduino => _arduino;

        public Data Data => _data;

        /// <summary>
        /// Available only after Connect has filled Data from the CSV.
        /// </summary>
        public override bool PilotLaserAvailable
        {
            get { return Data.PilotLaserAvailable; }
        }

        public override bool PilotLightEnabled
        {
            get { return base.PilotLightEnabled; }
            set
            {
                // Starts as NoComm so that the value reported on timeout is NoComm.
                var err = LaserError.NoComm;
                var desired = value ? "Enable" : "Disable";
                try
                {
                    err = Arduino.EnablePilot(value);
                }
                catch (TimeoutException)
                {
                    // Reported here once; the return keeps the else branch below from reporting it
                    // again.
                    Logger.LogLaserError(LaserError.NoComm, SerialNumber, $"Error while attempting to {desired} the pilot light");
                    LaserErrored(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.ArduinoCmd, err)));
                    return;
                }

                if (err == LaserError.OK)
                {
                    // The base value changes only after the controller accepts the command;
                    // UpdateLaser then re-polls so the remaining bindings show the new state.
                    base.PilotLightEnabled = value;
                    Logger.Log(LogType.User, $"[{SerialNumber}] Successfully {desired}d the pilot light");
                    UpdateLaser();
                }
                else
                {
                    Logger.LogLaserError(err, SerialNumber, $"Error while attempting to {desired} the pilot light");
                    LaserErrored(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.ArduinoCmd, err)));
                }
            }
        }

        /// <summary>
        /// Debounce for LaserEnabled: set when a change is accepted and cleared by _enableTimer 250
        /// ms later, so any further set inside that window is ignored.
        /// </summary>
        private bool enabledRecent;
        readonly Timer _enableTimer = new Timer { Interval = 250 };

        public override bool LaserEnabled
        {
            get { return base.LaserEnabled; }
            set
            {
                // Requests are dropped when nothing is loaded yet, when ControlEnabled is false
                // (interlock, external control or an error), or during the 250 ms debounce.
                if (_data == null || ControlEnabled == false || enabledRecent)
                {
                    return;
                }

                enabledRecent = true;
                _enableTimer.Start();
                // Enabling goes through the final stage only; disabling turns off stage 0,
                // refreshes every stage, then refreshes the final stage's LDDs so the UI shows
                // them as off.
                if (value)
                {
                    Data.GetFinalStage().EnableQuietly(value);
                }
                else
                {
                    Data.Stages[0].StageEnabled = value;
                    UpdateStages();
                    Data.GetFinalStage().UpdateLDDs();
                }
                // The local flag is set without waiting for a controller reply; the next
                // UpdateLaser overwrites _laserEnabled with the polled IsLaserOn.
                base.LaserEnabled = value;
                EvaluateLaserStatus();
                // requeue an update.
                UpdateLaser();
            }
        }

        /// <summary>
        /// The set point lives on the final stage; with no Data it reads as 0, and the setter still
        /// raises the change notification.
        /// </summary>
        public override double SetPoint
        {
            get => Data?.GetFinalStage().SetPoint ?? 0;
            set
            {
                if (Data != null)
                {
                    Data.GetFinalStage().SetPoint = value;
                }

                OnPropertyChanged(nameof(SetPoint));
            }
        }

        /// <summary>
        /// Any interlock change re-evaluates the overall laser status.
        /// </summary>
        public override bool InterlockActive
        {
            set
            {
                base.InterlockActive = value;
                EvaluateLaserStatus();
            }
        }

        public override bool ExternalControlActive
        {
            get => _externalControlActive;
            set
            {
                LaserError err;
                var desired = value ? "Enable" : "Disable";
                try
                {
                    // SetExtCtrlMode is called first; local state and every stage change only when
                    // it returns OK, and a timeout counts as NoComm.
                    err = _arduino.SetExtCtrlMode(value);
                }
                catch (TimeoutException)
                {
                    err = LaserError.NoComm;
                }

                if (err == LaserError.OK)
                {
                    Logger.Log(LogType.User, $"[{SerialNumber}] Successfully {desired}d external control");
                    _externalControlActive = value;
                    foreach (var sc in Data.Stages)
                    {
                        sc.ExternalControlActive = value;
                    }

                    // ControlEnabled depends on ExternalControlActive, so the UI is told to
                    // re-read it too.
                    OnPropertyChanged(nameof(ExternalControlActive));
                    OnPropertyChanged(nameof(ControlEnabled));
                }
                else
                {
                    Logger.LogLaserError(err, SerialNumber, $"[{SerialNumber}] Error while attempting to {desired} external control");
                    LaserErrored(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.ArduinoCmd, err)));
                }
            }
        }

        /// <summary>
        /// APC state follows the same pattern: command first, then local flag and the final stage's
        /// APC mode only on OK.
        /// </summary>
        public bool ApcEnabled
        {
            get => _apcEnabled;
            set
            {
                LaserError err;
                var desired = value ? "Enable" : "Disable";
                try
                {
                    err = _arduino.EnableAPC(value);
                }
                catch (TimeoutException)
                {
                    err = LaserError.NoComm;
                }

                if (err == LaserError.OK)
                {
                    Logger.Log(LogType.User, $"[{SerialNumber}] Successfully {desired}d APC");
                    _apcEnabled = value;
                    Data.GetFinalStage().EnableApc(value);
                    OnPropertyChanged(nameof(ApcEnabled));
                    // ControlEnabled does not read ApcEnabled, but the UI is still told to refresh
                    // it.
                    OnPropertyChanged(nameof(ControlEnabled));
                }
                else
                {
                    Logger.LogLaserError(err, SerialNumber, $"[{SerialNumber}] Error while attempting to {desired} APC");
                    LaserErrored(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.ArduinoCmd, err)));
                }
            }
        }

        /// <summary>
        /// NotSupportedException from the controller is reported as BadArg, separate from a
        /// timeout.
        /// </summary>
        public bool PowerLockEnabled
        {
            get => _powerLockEnabled;
            set
            {
                LaserError err;
                var desired = value ? "Enable" : "Disable";
                try
                {
                    err = _arduino.SetPowerLock(value);
                }
                catch (TimeoutException)
                {
                    err = LaserError.NoComm;
                }
                catch (NotSupportedException)
                {
                    err = LaserError.BadArg;
                }

                if (err == LaserError.OK)
                {
                    Logger.Log(LogType.User, $"[{SerialNumber}] Successfully {desired}d PowerLock");
                    // Unlike ApcEnabled, no change notification is raised here; the next
                    // UpdateLaser raises PowerLockEnabled.
                    Data.GetFinalStage().EnablePowerLock(value);
                    _powerLockEnabled = value;
                }
                else
                {
                    Logger.LogLaserError(err, SerialNumber, $"Error while attempting to {desired} PowerLock");
                    LaserErrored(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.ArduinoCmd, err)));
                }
            }
        }

        /// <summary>
        /// Display value for the power lock, in output power units; UpdateLaser derives it from the
        /// final stage's set point while power lock is on.
        /// </summary>
        public double PowerLockValue {
            get => _powerLockValue;
            set
            {
                _powerLockValue = value;
                OnPropertyChanged(nameof(PowerLockValue));
            }
        }

        /// <summary>
        /// Setting true opens the TPC window or brings the existing one to the front; setting false
        /// only updates the flag and does not close the window.
        /// </summary>
        public bool TPCOpen
        {
            get => _tpcOpen;
            set
            {
                _tpcOpen = value;
                if (value)
                {
                    if (tpcWindow == null)
                    {
                        // TPCState is reloaded from the controller before the window is built, so
                        // the window starts with current values.
                        UpdateTPCFields();
                        tpcWindow = new TPCWindow(this) { Owner = _parent };
                        tpcWindow.Closing += TpcWindow_Closing;
                        tpcWindow.Show();
                    }
                    else
                    {
                        tpcWindow.Activate();
                    }
                }

                OnPropertyChanged(nameof(TPCOpen));
            }
        }

        /// <summary>
        /// Same open-or-activate behaviour as TPCOpen, for the temperature/time graph window.
        /// </summary>
        public bool TTGWOpen
        {
            get => _ttgwOpen;
            set
            {
                _ttgwOpen = value;
                if (value)
                {
                    if (ttgw == null)
                    {
                        ttgw = new TempTimeGraphWindow { Owner = _parent };
                        ttgw.Closing += Ttgw_Closing;
                        ttgw.Show();
                    }
                    else
                    {
                        ttgw.Activate();
                    }
                }

                OnPropertyChanged(nameof(TTGWOpen));
            }
        }

        /// <summary>
        /// Clearing the reference lets the next TTGWOpen = true create a new window rather than
        /// activate a closed one.
        /// </summary>
        private void Ttgw_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TTGWOpen = false; ttgw = null;
        }

        private void TpcWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TPCOpen = false; tpcWindow = null;
        }

        public bool TPCEnabled
        {
            get => _tpcEnabled;
            set
            {
                LaserError err;
                var desired = value ? "Enable" : "Disable";
                try
                {
                    // SetTPCEnable maps timeout to NoComm and NotSupportedException to BadArg,
                    // like PowerLockEnabled.
                    err = _arduino.SetTPCEnable(value);
                }
                catch (TimeoutException)
                {
                    err = LaserError.NoComm;
                }
                catch (NotSupportedException)
                {
                    err = LaserError.BadArg;
                }

                if (err == LaserError.OK)
                {
                    Logger.Log(LogType.User, $"[{SerialNumber}] Successfully {desired}d TPC");
                    // The final stage's TPC mode takes the target from TPCState, which
                    // UpdateTPCFields fills from the controller.
                    Data.GetFinalStage().SetTPCControlMode(value, TPCState.Target);
                    _tpcEnabled = value;
                    // Turning TPC on also opens the TPC and graph windows; turning it off leaves
                    // them open.
                    if (value)
                    {
                        TPCOpen = true;
                        TTGWOpen = true;
                    }
                }
                else
                {
                    Logger.LogLaserError(err, SerialNumber, $"Error while attempting to {desired} TPC");
                    LaserErrored(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.ArduinoCmd, err)));
                }
            }
        }

        /// <summary>
        /// Any error change re-evaluates the overall laser status; ControlEnabled also depends on
        /// this value.
        /// </summary>
        public override LaserError CurrentError
        {
            set
            {
                base.CurrentError = value;
                EvaluateLaserStatus();
            }
        }

        /// <summary>
        /// Sensor properties all come from Data.DisplaySensor, so their setters do nothing; without
        /// a display sensor they report false, 0 and an empty string.
        /// </summary>
        public override bool HasSensor
        {
            get => Data.DisplaySensor != null;
            set { }
        }

        public override float SensorValue => Data.DisplaySensor?.Value ?? 0;

        public override string SensorUnits
        {
            get => Data.DisplaySensor?.Units ?? "";
            set { }
        }

        public override bool SensorErrored
        {
            get => Data.DisplaySensor != null && Data.DisplaySensor.InError;
            set { }
        }

        /// <summary>
        /// Manual control is allowed only with the interlock clear, external control off and no
        /// current error; LaserEnabled ignores set requests otherwise.
        /// </summary>
        public override bool ControlEnabled => InterlockActive == false
                                               && ExternalControlActive == false
                                               && CurrentError == LaserError.OK;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Occurs when an error happens on any of the children (LDDs, Stages, Sensors) and the global state.
        /// </summary>
        public event EventHandler<LaserErrorEventArgs> LaserErrored;

        /// <summary>
        /// Runs from the System.Timers.Timer after 250 ms and reopens LaserEnabled to new requests;
        /// stopping keeps it from firing again.
        /// </summary>
        private void EnableTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            enabledRecent = false;
            _enableTimer.Stop();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// No timeout is caught here, so an exception from the Arduino call reaches the caller; on
        /// OK the state is polled again at once.
        /// </summary>
        public override void SetInterlock(bool value)
        {
            var err = _arduino.SetInterlock(value);
            string desired;
            switch (err)
            {
                case LaserError.OK:
                    // The two wordings fit their sentences: "Successfully set/cleared" on success
                    // and "Failed to set/clear" on failure.
                    desired = value ? "set" : "cleared";
                    Logger.Log(LogType.User, $"[{SerialNumber}] Successfully {desired} the interlock");
                    UpdateLaser();
                    break;
                default:
                    desired = value ? "set" : "clear";
                    Logger.Log(LogType.Laser, $"[{SerialNumber}] Failed to {desired} interlock. Error Code: {err} ({(int)err})", true);
                    break;
            }
        }

        /// <summary>
        /// Returns true only after the link, the firmware check and the CSV read all succeed; every
        /// failure after the port opens disconnects before returning false.
        /// </summary>
        public bool Connect()
        {
            Logger.Log(LogType.Connection, "Initializing full connection to " + Address);

            // Refuses to connect over an existing connection instead of reopening it.
            if (Arduino.IsConnected)
            {
                Logger.Log(LogType.Connection,
                    "Attempted connection to laser controller with existing connection. Intended address: " + Address, true);
                return false;
            }

            var err = LaserError.OK;

            if (_arduino.Connect(Address) == false)
            {
                Logger.Log(LogType.Connection, "Connection to laser controller at " + Address + " failed, connection timed out", true);
                return false;
            }

            FirmwareVersion = _arduino.GetVersion();

            Logger.Log(LogType.Firmware, "Firmware version of " + Globals.GetReadableFirmware(FirmwareVersion) + " received");

            // Only the upper 16 bits are compared; for example 0x00020105 >> 16 is 2, and 2 must
            // be in CompatibleFirmware.
            if (Globals.CompatibleFirmware.Contains(FirmwareVersion >> 16) == false)
            {
                Logger.Log(LogType.Connection,
                    "Laser controller has incompatible firmware version of " + Globals.GetReadableFirmware(FirmwareVersion), true);

                _arduino.Disconnect();
                return false;
            }

            // The serial number must be known before ReadCSV, because it picks the configuration
            // file name.
            SerialNumber = _arduino.GetSerialNum();
            Logger.Log(LogType.Connection, $"[{SerialNumber}] Serial number of " + SerialNumber + " received");

            try
            {
                // ReadCSV reports the parse result through err; bad values and bad format arrive
                // as exceptions and are shown to the user in a message box.
                ReadCSV(ref err);
            }
            catch (ArgumentException ae)
            {
                Logger.LogException(LogType.Connection, ae, $"[{SerialNumber}] Bad value in CSV:");
                MuiMessageBox.Show("Failed to connect to laser controller at " + Address + ": " + ae.Message, MuiMessageBoxPreset.Error);
                _arduino.Disconnect();
                return false;
            }
            catch (FileFormatException ffe)
            {
                Logger.LogException(LogType.Connection, ffe, $"[{SerialNumber}] Bad format of CSV:");
                MuiMessageBox.Show("Failed to connect to laser controller at " + Address + ": " + ffe.Message, "Invalid Laser Configuration");
                _arduino.Disconnect();
                return false;
            }

            if (err == LaserError.OK)
            {
                Logger.Log(LogType.Connection, $"[{SerialNumber}] Successfully read CSV");
                Logger.Log(LogType.Connection, $"[{SerialNumber}] Connection successful to laser controller at " + Address);

                // Handlers are attached only after Data holds its components, since the loops walk
                // the collections that the CSV read created.
                AttachEventHandlers();

                Logger.Log(LogType.Connection,
                    $"[{SerialNumber}] Laser created with the following parameters: " + "\n\t Index: " + Index +
                    " \n\t Firmware Version: " + Globals.GetReadableFirmware(FirmwareVersion) +
                    " \n\t Address: " + Address +
                    " \n\t Stage Count: " + Data.StageCount +
                    " \n\t LDD Count " + Data.LDDCount +
                    " \n\t Sensor Count: " + Data.SensorCount);

                return true;
            }

            // NeedInit comes from a CSV read too short to be a configuration; it is logged apart
            // from other parse errors.
            if (err == LaserError.NeedInit)
            {
                Logger.Log(LogType.Connection, "failed to read CSV, Laser controller at " + Address + " needs init", true);
                _arduino.Disconnect();
                return false;
            }

            _arduino.Disconnect();

            Logger.Log(LogType.Connection, "Failed to connect to laser controller at " + Address + ": " + FullLaserError.GetErrorStr(err), true);
            return false;
        }

        /// <summary>
        /// Streams the controller's configuration CSV into a local file, then parses it into Data;
        /// errorsFound receives OK, NeedInit or the parser's result.
        /// </summary>
        private void ReadCSV(ref LaserError errorsFound)
        {
            Logger.Log(LogType.Connection, $"[{SerialNumber}] Reading CSV");

            // SerialNumber 42 gives Config_00042.csv under CommonApplicationData\TORMEREN.
            var fileName = "Config_" + SerialNumber.ToString("D5") + ".csv";
            var dataRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var path = Path.Combine(dataRoot, "TORMEREN", fileName);

            Stream csvStream;
            int numRead;
            try
            {
                // FileMode.Create truncates any earlier copy, so the file holds only what this
                // read writes.
                csvStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
                numRead = _arduino.ReadCSVFile(csvStream);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is DirectoryNotFoundException)
            {
                // When the folder is missing or not writable, the CSV is read into memory instead
                // and is not kept on disk.
                csvStream = new MemoryStream();
                numRead = _arduino.ReadCSVFile(csvStream);
            }
            // The using block disposes whichever stream was opened; Seek rewinds past the data the
            // Arduino just wrote so the parser reads from the start.
            using (csvStream)
            {
                csvStream.Seek(0, SeekOrigin.Begin);

                //This CSV file should be much bigger
                if (numRead > 1000)
                {
                    Logger.Log(LogType.Connection, $"[{SerialNumber}] Beginning CSV parse");
                    errorsFound = _data.ReadControllerValues(csvStream);
                    Logger.Log(LogType.Connection, $"[{SerialNumber}] Finished CSV parse");
                }
                else
                {
                    // Reads of 1000 bytes or less are not parsed and mark the controller as
                    // needing initialisation.
                    errorsFound = LaserError.NeedInit;
                    Logger.Log(LogType.Connection, $"[{SerialNumber}] CSV file read was less than 1000 bytes, laser needs init", true);
                }
            }
        }

        /// <summary>
        /// Stops polling and closes both windows first, then tries to disable stage 0 before
        /// closing the link; noComms = true skips that command.
        /// </summary>
        public override void Disconnect(bool noComms = false)
        {
            Logger.Log(LogType.Connection, $"[{SerialNumber}] Disconnecting from laser at {Address} (noComms={noComms})");
            EnableTimer(false);
            tpcWindow?.Close();
            ttgw?.Close();

            var err = LaserError.OK;
            if (noComms == false && Arduino.IsConnected)
            {
                try
                {
                    // Only the queued stage disable decides the result; the Disconnect below runs
                    // whether it succeeds or not.
                    err = _arduino.QueueStageEnable(0, false);
                }
                catch (TimeoutException)
                {
                    err = LaserError.NoComm;
                }
            }

            _arduino.Disconnect();

            if (err == LaserError.OK)
            {
                Logger.Log(LogType.Connection, $"[{SerialNumber}] Disconnection successful!");
                return;
            }

            Logger.Log(LogType.Connection, $"[{SerialNumber}] Failed to disconnect properly from laser at " + Address + ": error " + err, true);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Routes errors from the Arduino link and from every sensor, LDD, stage and the auxiliary
        /// outputs to OnComponentError, which re-raises them as LaserErrored.
        /// </summary>
        private void AttachEventHandlers()
        {
            _arduino.ArduinoErrorReceived += OnComponentError;

            if (Data.DisplaySensor != null)
            {
                // Display sensor updates raise the three sensor property changes the UI binds to.
                Data.DisplaySensor.SensorUpdate += DisplaySensor_SensorUpdate;
            }

            foreach (var sensor in Data.Sensors)
            {
                sensor.SensorErrored += OnComponentError;
            }

            foreach (var ldd in Data.LDDs)
            {
                ldd.LddError += OnComponentError;
            }

            foreach (var stage in Data.Stages)
            {
                stage.StageError += OnComponentError;
            }

            if (Data.AuxOutputs != null)
            {
                Data.AuxOutputs.AuxOutputError += OnComponentError;
            }
        }

        private void DisplaySensor_SensorUpdate(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(SensorValue));
            OnPropertyChanged(nameof(SensorUnits));
            OnPropertyChanged(nameof(SensorErrored));
        }

        /// <summary>
        /// Restarts the poll cycle from the Global stage with a new interval; with enable false
        /// both timers end up stopped.
        /// </summary>
        public void EnableTimer(bool enable)
        {
            UpdateTimer.Stop();
            // With details shown, 500 ms is split over every component plus one global slot, using
            // integer division: 4 LDDs, 3 sensors and 2 stages give 500 / 10 = 50 ms. Without
            // details the interval is a fixed 125 ms.
            var interval = DetailsVisible ? 500 / (_data.LDDCount + _data.SensorCount + _data.StageCount + 1) : 125;
            
            // Lower bound for large configurations: 20 LDDs, 10 sensors and 4 stages would give
            // 500 / 35 = 14 ms, which is raised to 15.
            if (interval < 15)
            {
                interval = 15;
            }

            UpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, interval);

            Logger.Log(LogType.Connection, $"[{SerialNumber}] Update interval  = {UpdateTimer.Interval.TotalMilliseconds}");

            // Sensors are walked from the last index down, so the cycle must start there.
            UpdateIndex = _data.SensorCount - 1;
            Updating = UpdateStage.Global;
            if (enable)
            {
                UpdateTimer.Start();
            }
            else
            {
                UpdateTimer.Stop();
            }
            
            // The 100 ms pyrometer poll runs only in the detailed view, when enabled, and when the
            // configuration has a pyrometer (index not -1).
            if (DetailsVisible & enable & Data.PyrometerSensorIdx != -1)
            {
                TPCTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                UpdateTPCFields();
                TPCTimer.Start();
            }
            else
            {
                TPCTimer.Stop();
            }
        }

        /// <summary>
        /// Reads each TPC parameter from the controller one by one, then copies them into TPCState;
        /// a timeout in any read leaves TPCState unchanged.
        /// </summary>
        private void UpdateTPCFields()
        {
            ushort target = _arduino.GetTPCField(TPCField.Target);
            ushort min = _arduino.GetTPCField(TPCField.Minimum);
            ushort max = _arduino.GetTPCField(TPCField.Maximum);
            ushort active = _arduino.GetTPCField(TPCField.Active);
            ushort kp = _arduino.GetTPCField(TPCField.Kp);
            ushort ki = _arduino.GetTPCField(TPCField.Ki);
            ushort kd = _arduino.GetTPCField(TPCField.Kd);
            ushort startDelay = _arduino.GetTPCField(TPCField.StartDelay);
            ushort Sp = _arduino.GetTPCField(TPCField.Sp);
            ushort Si = _arduino.GetTPCField(TPCField.Si);
            ushort Sd = _arduino.GetTPCField(TPCField.Sd);

            TPCState.Target = target;
            TPCState.Minimum = min;
            TPCState.Maximum = max;
            TPCState.Active = active;
            TPCState.Kp = kp;
            TPCState.Ki = ki;
            TPCState.Kd = kd;
            TPCState.StartDelay = startDelay;
            TPCState.Sp = Sp;
            TPCState.Si = Si;
            TPCState.Sd = Sd;
        }

        private void TPCTimer_Tick(object sender, EventArgs e)
        {
            UpdateTPC();
        }

        /// <summary>
        /// Each tick refreshes one component (in the detailed view) or one group step, so the
        /// serial link carries one request per tick. In the compact view a full cycle is Global,
        /// display sensor, final stage, then LDD 0, which is four ticks.
        /// </summary>
        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            switch (Updating)
            {
                case UpdateStage.Global:
                    if (DetailsVisible == false)
                    {
                        Data.DisplaySensor?.DoUpdate();
                        OnPropertyChanged(nameof(SensorValue));

                        // In the compact view the Stages step refreshes only index StageCount - 1,
                        // assumed to be the final stage.
                        UpdateIndex = Data.StageCount - 1;   // Stage updates are structured opposite to others.
                    }

                    UpdateLaser();
                    Updating = UpdateStage.Sensors;
                    break;
                case UpdateStage.Sensors:
                    // In the compact view the Sensors step refreshes only the display sensor and
                    // goes straight on to Stages.
                    if (DetailsVisible == false)
                    {
                        Data.DisplaySensor?.DoUpdate();
                        Updating = UpdateStage.Stages;
                        break;
                    }

                    // The pyrometer is skipped here because the TPC timer already polls it.
                    if (UpdateIndex != Data.PyrometerSensorIdx)
                    {
                        // UpdateIndex enters this stage as SensorCount - 1, which is set at the
                        // end of the LDDs stage and by EnableTimer.
                        _data.Sensors[UpdateIndex].DoUpdate();
                    }

                    UpdateIndex--;
                    if (UpdateIndex < 0)
                    {
                        // Index arithmetic example with 3 sensors: indices 2, 1, 0 are visited
                        // over three ticks, then the cycle moves to Stages at StageCount - 1.
                        UpdateIndex = _data.StageCount - 1;
                        Updating = UpdateStage.Stages;
                    }
                    break;
                case UpdateStage.Stages:
                    // Reads UpdateIndex before the compact/detailed branch, so the compact view
                    // depends on the Global step having set it to StageCount - 1.
                    _data.Stages[UpdateIndex].DoUpdate();
                    if (DetailsVisible == false)
                    {
                        Updating = UpdateStage.LDDs;
                        // UpdateIndex 0 makes the LDDs step refresh LDD 0 once; the decrement to
                        // -1 then returns the cycle to Global.
                        UpdateIndex = 0;
                        break;
                    }

                    UpdateIndex--;
                    if (UpdateIndex < 0)
                    {
                        // In the detailed view every stage is walked down to 0 before all LDDs are
                        // walked from the last down.
                        UpdateIndex = _data.LDDCount - 1;
                        Updating = UpdateStage.LDDs;
                    }
                    break;
                case UpdateStage.LDDs:
                    _data.LDDs[UpdateIndex].DoUpdate();

                    UpdateIndex--;
                    if (UpdateIndex < 0)
                    {
                        // The Sensors step needs UpdateIndex at SensorCount - 1 when the cycle
                        // reaches it again.
                        UpdateIndex = _data.SensorCount - 1;
                        Updating = UpdateStage.Global;
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Polls the global state once and copies it into the bindable properties; it returns
        /// early, leaving everything as before, on timeout, on an unchanged state or on a null
        /// state.
        /// </summary>
        private void UpdateLaser()
        {
            // This is only a partial update of the laser.  The laser object itself
            // is updated, but only part of the information in the UI is updated.

            // This is the remaining part of the property bindings.   
            OnPropertyChanged(nameof(SetPoint));

            GState newState;
            try
            {
                // retry=true: a timeout or IO error is retried once before it is thrown.
                newState = _arduino.GetGlobalState(true);
            }
            catch (TimeoutException)
            {
                if (LaserErrored == null)
                {
                    Logger.Log(LogType.Laser, "LaserErrored event handler was null", true);
                    return;
                }

                // A timeout is reported as NoComm from the update timer, and only when
                // LaserErrored has at least one subscriber.
                LaserErrored(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.UpdateTimer, LaserError.NoComm)));
                return;
            }
            catch (IndexOutOfRangeException e)
            {
                Logger.Log(LogType.Laser, e.Message, true);
                return;
            }

            if (CurrentState == newState)
            {
                return;
            }

            if (newState == null)
            {
                Logger.Log(LogType.Laser, "UpdateLaser() newState was null", true);
                return;
            }

            // A configured power sensor takes precedence over the output power reported in the
            // global state.
            if (Data.PowerSensor != null)
            {
                Power = Data.PowerSensor.Value;
            }
            else
            {
                Power = newState.OutputPower;
            }

            // Assigning CurrentError re-runs EvaluateLaserStatus through its override, so it is
            // assigned only when the error changes.
            if (newState.Error != null && CurrentError != newState.Error.Err)
            {
                CurrentError = newState.Error.Err;
                StatusErrorMessage = CurrentError == LaserError.OK ? "" : FullLaserError.GetErrorStr(CurrentError);
            }

            // Only an Interlock error keeps the interlock active; setting InterlockActive also
            // re-evaluates the laser status.
            if (CurrentError == LaserError.Interlock)
            {
                InterlockStatus = newState.Interlock ? InterlockStatus.Off : InterlockStatus.Hardware;
                InterlockActive = true;
            }
            else
            {
                InterlockStatus = InterlockStatus.Off;
                InterlockActive = false;
            }

            if (PowerLockEnabled)
            {
                // Set point is a percentage of rated power: a set point of 40 with MaxRatedPower
                // 500 gives 40 / 100 * 500 = 200.
                PowerLockValue = Data.GetFinalStage().SetPoint / 100d * Data.MaxRatedPower;
            }

            // Backing fields are written directly so the polled state does not trigger the
            // setters, which would send commands back to the controller.
            _laserEnabled = newState.IsLaserOn;
            _pilotLightEnabled = newState.IsPilotOn;
            _externalControlActive = newState.ExtCtrlMode;
            _powerLockEnabled = newState.PowerLock;
            _apcEnabled = newState.IsAPCOn;
            _tpcEnabled = newState.IsTPCOn;

            // The final stage's modes are brought in line with the polled flags, so changes made
            // elsewhere (for example by external control) show up in the stage.
            var sc = Data.GetFinalStage();
            sc.EnableApc(newState.IsAPCOn);
            sc.EnablePowerLock(newState.PowerLock);
            sc.SetTPCControlMode(newState.IsTPCOn, TPCState.Target);

            OnPropertyChanged(nameof(ApcEnabled));
            OnPropertyChanged(nameof(LaserEnabled));
            OnPropertyChanged(nameof(PilotLightEnabled));
            OnPropertyChanged(nameof(ExternalControlActive));
            OnPropertyChanged(nameof(PowerLockEnabled));
            OnPropertyChanged(nameof(TPCEnabled));

            // The tooltip follows the polled error, including the text for OK; without an error in
            // the state it keeps its old value.
            if (newState.Error != null)
            {
                ToolTip = FullLaserError.GetErrorStr(newState.Error.Err);
            }

            // Stored last, so a state that failed part way is polled and applied again on the next
            // tick.
            CurrentState = newState;
        }

        /// <summary>
        /// Refreshes every stage at once, outside the tick cycle.
        /// </summary>
        public void UpdateStages()
        {
            foreach(var stage in Data.Stages)
            {
                stage.DoUpdate();
            }
        }

        /// <summary>
        /// Called every 100 ms by the TPC timer: reads the pyrometer and the final stage's power,
        /// then feeds both windows.
        /// </summary>
        public void UpdateTPC()
        {
            try
            {
                // The inner catch swallows every exception but TimeoutException, which the outer
                // handler reports.
                try
                {
                    _data.PyrometerSensor.DoUpdate();
                    float pyro = Data.PyrometerSensor.Value;

                    // retry: true gives the stage read a second attempt before a timeout is
                    // thrown.
                    var stageState = _arduino.GetStageState(Data.GetFinalStage().Index, retry: true);
                    // Graph points are labelled minutes:seconds.milliseconds, so labels repeat
                    // every hour.
                    ttgw?.Graph(DateTime.Now.ToString("mm:ss.fff"), pyro, stageState.PowerPercent);
                    tpcWindow?.DoUpdate(pyro);
                }
                catch (Exception ex) when (!(ex is TimeoutException))
                {
                }
            }
            catch (TimeoutException)
            {
                // Only timeouts reach here; every other failure inside one TPC update is dropped
                // and the next tick tries again.
                LaserErrored(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.UpdateTimer, LaserError.NoComm)));
            }
        }

        /// <summary>
        /// Re-raises a component's error with this controller as the sender, so subscribers see one
        /// source for all components.
        /// </summary>
        public void OnComponentError(object sender, LaserErrorEventArgs args)
        {
            LaserErrored?.Invoke(this, args);
        }

        #endregion
    }

    #region Converters

    /// <summary>
    /// Passes a boxed double through unchanged; null stays null, and unboxing a value of any type
    /// other than double throws.
    /// </summary>
    internal class SetpointValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            return (double)value;
        }

        /// <summary>
        /// Converting back unboxes to double, so the bound value must already be a double.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (double)value;
        }
    }

    /// <summary>
    /// Same as SetpointValueConverter but for float values, such as the amp set points.
    /// </summary>
    internal class SetpointAmpsValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            return (float)value;
        }

        /// <summary>
        /// Convert.ToSingle, unlike a plain unbox, also accepts other numeric types and strings in
        /// a convertible format, such as text typed into a field.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToSingle(value);
        }
    }

    #endregion
}
