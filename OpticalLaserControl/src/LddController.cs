using System;
using System.ComponentModel;

namespace OpticalLaserControl
{
    /// <summary>
    /// One laser diode driver of a stage (an LDDTable row).
    /// </summary>
    public class LddController : INotifyPropertyChanged
    {
        private readonly ArduinoController _arduino;
        private readonly ushort _serialNumber;
        private readonly int _indexInStage;
        private LaserError _error;
        private bool _lddEnabled;
        private float _setPoint;

        public LddController(ArduinoController arduino, ushort serialNumber, LDDValues values)
        {
            _arduino = arduino;
            _serialNumber = serialNumber;
            _indexInStage = values.IndexInStage;
            Stage = values.LDD_CV.Stage;
            LddName = values.Name;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when the driver reports a new error, when a read times out and when a command fails.
        /// </summary>
        public event EventHandler<LaserErrorEventArgs> LddError;

        public int Stage { get; }

        public string LddName { get; }

        public bool LddEnabled
        {
            get => _lddEnabled;
            set
            {
                if (Send(() => _arduino.LDDEnable(Stage, _indexInStage, value), value ? "enable" : "disable"))
                {
                    _lddEnabled = value;
                }

                OnPropertyChanged(nameof(LddEnabled));
            }
        }

        /// <summary>
        /// The set point in amps.
        /// </summary>
        public float SetPoint
        {
            get => _setPoint;
            set
            {
                if (Send(() => _arduino.SetAmps(Stage, _indexInStage, value), $"set {value} A"))
                {
                    _setPoint = value;
                }

                OnPropertyChanged(nameof(SetPoint));
            }
        }

        /// <summary>
        /// Reads enable state, amps and error from the controller. LddError is raised only when
        /// the error changes to a new error, not on every read.
        /// </summary>
        public void DoUpdate()
        {
            LDD_State state;
            try
            {
                state = _arduino.GetLDDState(Stage, _indexInStage);
            }
            catch (TimeoutException)
            {
                RaiseError(LaserErrorSource.UpdateTimer, LaserError.NoComm);
                return;
            }

            // Only a changed value is raised, so a set point being typed is not overwritten.
            if (_lddEnabled != state.IsEnabled)
            {
                _lddEnabled = state.IsEnabled;
                OnPropertyChanged(nameof(LddEnabled));
            }

            if (_setPoint != state.AmpsVal)
            {
                _setPoint = state.AmpsVal;
                OnPropertyChanged(nameof(SetPoint));
            }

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
                Logger.Log(LogType.User, $"[{_serialNumber}] LDD {LddName}: {action} succeeded");
                return true;
            }

            Logger.LogLaserError(err, _serialNumber, $"LDD {LddName}: {action} failed");
            RaiseError(LaserErrorSource.ArduinoCmd, err);
            return false;
        }

        private void RaiseError(LaserErrorSource source, LaserError err)
        {
            LddError?.Invoke(this, new LaserErrorEventArgs(new FullLaserError(source, err, (ComponentType)Stage, _indexInStage)));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
