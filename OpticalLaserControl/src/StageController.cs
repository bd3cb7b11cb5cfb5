using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace OpticalLaserControl
{
    /// <summary>
    /// One amplifier stage of a laser and its LDDs (a StageTable row).
    /// </summary>
    public class StageController : INotifyPropertyChanged
    {
        private readonly ArduinoController _arduino;
        private readonly ushort _serialNumber;
        private LaserError _error;
        private bool _stageEnabled;
        private double _setPoint;
        private bool _apcEnabled;
        private bool _powerLockEnabled;
        private bool _tpcEnabled;
        private bool _externalControlActive;

        public StageController(ArduinoController arduino, ushort serialNumber, int index, string stageName, List<LddController> ldds)
        {
            _arduino = arduino;
            _serialNumber = serialNumber;
            Index = index;
            StageName = stageName;
            LDDs = ldds;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when the stage reports a new error, when a read times out and when a command fails.
        /// </summary>
        public event EventHandler<LaserErrorEventArgs> StageError;

        public int Index { get; }

        public string StageName { get; }

        public List<LddController> LDDs { get; }

        /// <summary>
        /// Switches this stage alone on or off.
        /// </summary>
        public bool StageEnabled
        {
            get => _stageEnabled;
            set
            {
                if (Send(() => _arduino.StageEnable(Index, value), value ? "enable" : "disable"))
                {
                    _stageEnabled = value;
                }

                OnPropertyChanged(nameof(StageEnabled));
            }
        }

        /// <summary>
        /// Power in percent of the stage maximum. It is not changed by hand while external
        /// control, power lock or TPC drives the laser.
        /// </summary>
        public double SetPoint
        {
            get => _setPoint;
            set
            {
                if (_externalControlActive || _powerLockEnabled || _tpcEnabled)
                {
                    Logger.Log(LogType.User, $"[{_serialNumber}] Set point of {StageName} not changed: external control, power lock or TPC is active");
                }
                else if (Send(() => _arduino.SetStagePowerPercent(Index, (float)value, _apcEnabled), $"set {value} %"))
                {
                    _setPoint = value;
                }

                OnPropertyChanged(nameof(SetPoint));
            }
        }

        public bool ExternalControlActive
        {
            set => _externalControlActive = value;
        }

        /// <summary>
        /// Queues the stage on or off (the controller steps through the stages); the state shows
        /// at the next DoUpdate.
        /// </summary>
        public void EnableQuietly(bool on)
        {
            Send(() => _arduino.QueueStageEnable(Index, on), on ? "queue enable" : "queue disable");
        }

        public void UpdateLDDs()
        {
            foreach (var ldd in LDDs)
            {
                ldd.DoUpdate();
            }
        }

        /// <summary>
        /// Records the laser's APC state (set by the laser); set points are sent with it.
        /// </summary>
        public void EnableApc(bool on)
        {
            _apcEnabled = on;
        }

        public void EnablePowerLock(bool on)
        {
            _powerLockEnabled = on;
        }

        /// <summary>
        /// Records whether TPC drives the power; the target is kept by the laser's TPCState.
        /// </summary>
        public void SetTPCControlMode(bool on, ushort target)
        {
            _tpcEnabled = on;
        }

        /// <summary>
        /// Reads enable state, power percent and error from the controller. StageError is raised
        /// only when the error changes to a new error, not on every read.
        /// </summary>
        public void DoUpdate()
        {
            Stage_State state;
            try
            {
                state = _arduino.GetStageState(Index);
            }
            catch (TimeoutException)
            {
                RaiseError(LaserErrorSource.UpdateTimer, LaserError.NoComm);
                return;
            }

            _stageEnabled = state.IsHwEnabled;
            _setPoint = state.PowerPercent;
            OnPropertyChanged(nameof(StageEnabled));
            OnPropertyChanged(nameof(SetPoint));

            if (state.Error != _error)
            {
                _error = state.Error;
                if (_error != LaserError.OK)
                {
                    RaiseError(LaserErrorSource.UpdateTimer, _error);
                }
            }
        }

        private bool Send(Func<LaserError> command, string action)
        {
            LaserError err;
            try
            {
                err = command();
            }
            catch (TimeoutException)
            {
                err = LaserError.NoComm;
            }

            if (err == LaserError.OK)
            {
                Logger.Log(LogType.User, $"[{_serialNumber}] {StageName}: {action} succeeded");
                return true;
            }

            Logger.LogLaserError(err, _serialNumber, $"{StageName}: {action} failed");
            RaiseError(LaserErrorSource.ArduinoCmd, err);
            return false;
        }

        private void RaiseError(LaserErrorSource source, LaserError err)
        {
            StageError?.Invoke(this, new LaserErrorEventArgs(new FullLaserError(source, err, (ComponentType)Index, 255)));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
