using System;
using System.ComponentModel;

namespace OpticalLaserControl
{
    /// <summary>
    /// One sensor of a laser (a SensorTable row: every public property is a column).
    /// </summary>
    public class SensorController : INotifyPropertyChanged
    {
        private readonly ArduinoController _arduino;
        private readonly ushort _serialNumber;
        private readonly int _index;
        private LaserError _error;
        private float _value;

        public SensorController(ArduinoController arduino, ushort serialNumber, SensorValues values)
        {
            _arduino = arduino;
            _serialNumber = serialNumber;
            _index = values.Index;
            SensorName = values.Name;
            Units = values.Units;
            IsLatching = values.sensor_CV.IsLatching != 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised after every successful read of the sensor.
        /// </summary>
        public event EventHandler SensorUpdate;

        /// <summary>
        /// Raised when the sensor enters an error, when a read times out and when clearing fails.
        /// </summary>
        public event EventHandler<LaserErrorEventArgs> SensorErrored;

        public string SensorName { get; }

        public float Value
        {
            get => _value;
            private set
            {
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        public string Units { get; }

        public bool InError => _error != LaserError.OK;

        public bool IsLatching { get; }

        /// <summary>
        /// Clears the latched error of this sensor on the controller.
        /// </summary>
        public void ClearError()
        {
            LaserError err;
            try
            {
                err = _arduino.SensorClearError(_index, (uint)_error);
            }
            catch (TimeoutException)
            {
                err = LaserError.NoComm;
            }

            if (err == LaserError.OK)
            {
                Logger.Log(LogType.User, $"[{_serialNumber}] Successfully cleared the error of sensor {SensorName}");
                SetError(LaserError.OK);
            }
            else
            {
                Logger.LogLaserError(err, _serialNumber, $"Error while attempting to clear the error of sensor {SensorName}");
                SensorErrored?.Invoke(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.ArduinoCmd, err, ComponentType.Sensor, _index)));
            }
        }

        /// <summary>
        /// Reads value and error state from the controller. SensorErrored is raised only when the
        /// error changes to a new error, not on every read.
        /// </summary>
        public void DoUpdate()
        {
            Sensor_State state;
            try
            {
                state = _arduino.GetSensorState(_index);
            }
            catch (TimeoutException)
            {
                SensorErrored?.Invoke(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.UpdateTimer, LaserError.NoComm, ComponentType.Sensor, _index)));
                return;
            }

            Value = state.Val;
            if (state.Err != _error)
            {
                SetError(state.Err);
                if (InError)
                {
                    SensorErrored?.Invoke(this, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.UpdateTimer, state.Err, ComponentType.Sensor, _index)));
                }
            }

            SensorUpdate?.Invoke(this, EventArgs.Empty);
        }

        private void SetError(LaserError err)
        {
            _error = err;
            OnPropertyChanged(nameof(InError));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
