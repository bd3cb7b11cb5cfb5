namespace OpticalLaserControl
{
    /// <summary>
    /// One row of the uptime window: shows a laser's on-time and adds Hours to it.
    /// </summary>
    public class AddTimeController
    {
        private readonly LaserController _laser;
        private uint _onTime;

        /// <summary>
        /// Reads the laser's on-time; throws NotSupportedException when its firmware cannot
        /// report it.
        /// </summary>
        public AddTimeController(LaserController laser)
        {
            _laser = laser;
            _onTime = laser.Arduino.GetSystemOnTime();
        }

        /// <summary>The hours that AddTime adds.</summary>
        public uint Hours { get; set; }

        /// <summary>
        /// Sends Hours to the laser, logs the result and reads the on-time again.
        /// </summary>
        public void AddTime()
        {
            var err = _laser.Arduino.AddSystemOnTime(Hours);
            if (err != LaserError.OK)
            {
                Logger.LogLaserError(err, _laser.SerialNumber, $"Failed to add {Hours} hours of on-time");
            }
            else
            {
                Logger.Log(LogType.User, $"[{_laser.SerialNumber}] Added {Hours} hours of on-time");
            }
            _onTime = _laser.Arduino.GetSystemOnTime();
        }

        public override string ToString()
        {
            return $"{_laser.SerialNumber}: {_onTime} hours";
        }
    }
}
