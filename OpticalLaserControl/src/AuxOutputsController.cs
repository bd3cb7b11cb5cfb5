using CommandMessenger;
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OpticalLaserControl
{
    /// <summary>
    /// Keeps one laser's aux analog and PWM settings matched to the driver board. The
    /// AnalogSetPoint, PwmFrequency, PwmPulseWidth and PwmEnabled setters send to the board, while
    /// the Display setters only update state and notify.
    /// </summary>
    public class AuxOutputsController : INotifyPropertyChanged
    {
        /// <summary>The ArduinoController for this laser.</summary>
        private ArduinoController _arduino;

        /// <summary>True if this laser has a pwm output.</summary>
        private bool _pwmAvailable;
        /// <summary>True if this laser has an analog output.</summary>
        private bool _analogAvalible;

        /// <summary>The serial number of this laser.</summary>
        private ushort _serialNumber;

        /// <summary>The name of this analog output.</summary>
        private string _name;

        /// <summary>The units for this analog output.</summary>
        private string _units;

        /// <summary>The maximum within this analog output.</summary>
        private float _analogMax;
        /// <summary>The minimum pwm out put frequency.</summary>
        private float _pwmMinimum;
        /// <summary>The maximum pwm output frequency.</summary>
        private float _pwmMaximum;

        /// <summary>The set point for analog output voltage.</summary>
        private float _analogSetPoint;
        /// <summary>The current frequency for the aux pwm output.</summary>
        private double _pwmFrequency;
        /// <summary>The desired Pulse Width.</summary>
        private double _pwmPulseWidth;
        /// <summary>True if the aux pwm is enabled.</summary>
        private bool _pwmEnabled;

        /// <summary>Gets a value indicating whether the ArduinoController is
        /// aviable for pwm.</summary>
        /// <value> True if pwm is aviable.</value>
        public bool PwmAvailable { get { return _pwmAvailable; } }
        /// <summary>Gets a value indicating whether the ArduinoController is
        /// aviable for analog output.</summary>
        /// <value> True if analog output is aviable.</value>
        public bool AnalogAvalible { get { return _analogAvalible; } }

        #region Lader Controller Callbacks

        /// <summary>
        /// The PropertyChanged event lets the WindowMain know that 
        /// the LaserController has changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when a command to the driver fails or times out.
        /// </summary>
        public event EventHandler<LaserErrorEventArgs> AuxOutputError;

        // Create the OnPropertyChanged method to raise the event
        /// <summary>
        /// Raises the Property Changed event and informs Window Main of the change
        /// </summary>
        /// <param name="name">The name of the changed thing</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Gets the serial number of this laser.
        /// </summary>
        public ushort SerialNumber { get { return _serialNumber; }
            set { _serialNumber = value; } }

        /// <summary>
        /// Gets the name of this analog output.
        /// </summary>
        public string Name { get { return _name; } set { _name = value; } }

        /// <summary>
        /// Gets the Units of this analog output.
        /// </summary>
        public string Units { get { return _units; } set { _units = value; } }


        /// <summary>
        /// Gets or sets the maximum Analog Value for this LaserController.
        /// </summary>
        public float AnalogMax { get { return _analogMax; } set{ _analogMax = value; } }

        /// <summary>
        /// Gets or sets the minimum pwm frequency.
        /// </summary>
        public float PwmMinimum { get { return _pwmMinimum; }
            set
            {
                _pwmMinimum = value;
                OnPropertyChanged("PwmMinimum");
            }
        }
        /// <summary>
        /// Gets or sets the maximum pwm frequency.
        /// </summary>
        public float PwmMaximum
        {
            get { return _pwmMaximum; }
            set
            {
                _pwmMaximum = value;
                OnPropertyChanged("PwmMaximum");
            }
        }

        /// <summary>
        /// Sets the aux analog setpoint without sending the value to the laser driver.
        /// </summary>
        public float AnalogSetPointDisplay { set { _analogSetPoint = value; OnPropertyChanged("AnalogSetPoint"); } }
        /// <summary>
        /// Gets or sets the set point for the analog output. Changing this value sends
        /// the value to the laser driver.
        /// </summary>
        public float AnalogSetPoint
        {
            get { return _analogSetPoint; }
            set
            {
                // A value above AnalogMax is logged and neither sent to the driver nor stored.
                if(value > AnalogMax)
                {
                    Logger.Log(LogType.User, $"[{SerialNumber}] Attemped to set analog amps too high!");
                    return;
                }
                LaserError les;
                try
                {
                    les = _arduino.SetAuxAnalogOut(value);
                }
                catch(TimeoutException)
                {
                    // A timeout is mapped to NoComm so it takes the same error path as a refused
                    // command.
                    les = LaserError.NoComm;
                }

                // The setpoint is stored only after the driver accepts it, so a failure keeps the
                // previous value.
                if(les == LaserError.OK)
                {
                    _analogSetPoint = value;
                    OnPropertyChanged("AnalogSetPoint");
                    Logger.Log(LogType.User, $"[{SerialNumber}] Successfully set aux analog output " +
                        $"SetPoint to {value} A");
                }
                else
                {
                    Logger.LogLaserError(les, SerialNumber, $"Error while attempting to change aux " +
                        $"analog output's SetPoint");
                    AuxOutputError?.Invoke(this, new LaserErrorEventArgs(
                        new FullLaserError(LaserErrorSource.ArduinoCmd, les)));
                }
            }
        }

        /// <summary>
        /// Gets or sets the frequency returned by the driver board.
        /// </summary>
        public double PwmFrequency
        {
            get { return _pwmFrequency; }
            set
            {
                // An out-of-range frequency is only logged. The stored value stays as it was, and
                // no error event or property change is raised.
                if(value < PwmMinimum || value > PwmMaximum)
                {
                    Logger.Log(LogType.Laser, $"[{SerialNumber}] Invalid PWM frequency of " +
                        $"{value} rejected");
                }
                else
                {
                    // The new frequency is stored before the check below so that MaxPulseWidth
                    // uses it. At 200 Hz the maximum is 5 ms. Raising the frequency to 500 Hz cuts
                    // a 5 ms pulse to 2 ms.
                    _pwmFrequency = value;
                    if(PwmPulseWidth > MaxPulseWidth)
                        PwmPulseWidth = MaxPulseWidth;

                    // These derived values all depend on the frequency.
                    OnPropertyChanged("PwmFrequency");
                    OnPropertyChanged("MaxPulseWidth");
                    OnPropertyChanged("PulseWidthLabel");
                    OnPropertyChanged("PulseDecimals");
                    OnPropertyChanged("PulseIncrement");

                    SetPwmValues();
                }
            }
        }
        /// <summary>
        /// Gets or sets the desired pulse width from the driver board.
        /// </summary>
        public double PwmPulseWidth
        {
            get{ return _pwmPulseWidth; }
            set
            {
                // No range check is made here. SetPwmValues caps the duty value at 65535.
                _pwmPulseWidth = value;
                OnPropertyChanged("PwmPulseWidth");

                SetPwmValues();
            }
        }
        /// <summary>
        /// Sets the enabled variable without applying it to the driver board.
        /// </summary>
        public bool PwmEnabledDisplay
        {
            set
            {
                _pwmEnabled = value;
                OnPropertyChanged("PwmEnabled");
            }
        }
        /// <summary>
        /// Gets or sets if pwm from the driver board is enabled.
        /// </summary>
        public bool PwmEnabled
        {
            get { return _pwmEnabled; }
            set
            {
                _pwmEnabled = value;
                OnPropertyChanged("PwmEnabled");

                // Every PWM change sends the enable flag, period and pulse width together.
                SetPwmValues();
            }
        }

        /// <summary>
        /// The maximum Pulse Width at this frequency.
        /// </summary>
        public double MaxPulseWidth
        {
            get
            {
                // Without PWM, PwmFrequency stays 0, so a fixed value is returned instead of 1000
                // / 0.
                if (PwmAvailable)
                    return 1000 / PwmFrequency;
                else
                    return 1000;
            }
        }
        /// <summary>
        /// Returns the label for pwm pulse width.
        /// </summary>
        /// <returns>Returns the label for pwm pulse width.</returns>
        public string PulseWidthLabel
        {
            get
            {
                double maxWidth;
                try
                {
                    maxWidth = Math.Round(MaxPulseWidth, PulseDecimals);
                }
                catch (ArgumentOutOfRangeException)
                {
                    maxWidth = Math.Round(MaxPulseWidth, 0);
                }
                // Clamps the label to the pulse range allowed by the frequency limits. With 100 Hz
                // to 1000 Hz, the range is 1 ms to 10 ms.
                if (maxWidth > 1 / PwmMinimum * 1000)
                    maxWidth = 1 / PwmMinimum * 1000;
                if (maxWidth < 1 / PwmMaximum * 1000)
                    maxWidth = 1 / PwmMaximum * 1000;
                return string.Format("/{0}", maxWidth);
            }
        }
        /// <summary>
        /// Gets Max the number of decimals needed to display pwm pulse width from
        /// the driver board.
        /// </summary>
        public int PulseDecimals
        {
            get
            {
                double powerOfTen = 0.01;
                while (MaxPulseWidth > powerOfTen)
                    powerOfTen *= 10;
                // powerOfTen is the smallest power of ten, starting at 0.01, that is not below
                // MaxPulseWidth. A 5 ms maximum gives powerOfTen 10, so 5 - 1 = 4 decimals. A maximum
                // above 10^5 makes the result negative.
                return 5 - (int)Math.Log10(powerOfTen);
            }
        }
        /// <summary>
        /// Gets the pulse width increment: one hundredth of the smallest power of ten,
        /// starting at 0.01, that is not below the max pulse width.
        /// </summary>
        public double PulseIncrement
        {
            get
            {
                double powerOfTen = 0.01;
                while (MaxPulseWidth > powerOfTen)
                    powerOfTen *= 10;
                // Same search as PulseDecimals. A 5 ms maximum gives 10 / 100 = 0.1.
                return powerOfTen / 100;
            }
        }

        /// <summary>
        /// Creates a new AuxOutputsController for the given arduino, serialNumber, and configuration.
        /// </summary>
        /// <param name="arduino">The ArduinoController for these outputs.</param>
        /// <param name="serialNumber">The serial number of this laser.</param>
        /// <param name="config">The configuration for these auxilary outputs.</param>
        /// <param name="name">The name of the analog output.</param>
        /// <param name="ModulationMaximum">The pwm Frequency max.</param>
        /// <param name="ModulationMinimum">The pwm frequency minimum.</param>
        public AuxOutputsController(ArduinoController arduino, ushort serialNumber,
            LDD_CV config, string name, int analogOutputIndex, float ModulationMaximum,
            float ModulationMinimum)
        {
            _arduino = arduino;
            SerialNumber = serialNumber;
            // An index of 255 skips the analog output, and a maximum frequency of 0 or less skips
            // PWM.
            if (analogOutputIndex != 255)
                InitAnalogOutput(name, config.DefaultAmps, config.MaxAmps);
            if (ModulationMaximum > 0)
                InitModulationOutput(ModulationMinimum, ModulationMaximum);
        }
        /// <summary>
        /// Sets up the analog output for this laser controller.
        /// </summary>
        /// <param name="name">The Name of the Analog Output.</param>
        /// <param name="max">The maximum output for this.</param>
        public void InitAnalogOutput(string name, float setPoint, float max)
        {
            // AnalogMax is set before the setpoint so that the over-maximum check uses the
            // configured limit. The setpoint assignment sends the value to the driver. When called
            // from the constructor, no handler can be attached yet, so a failure is only logged.
            _analogAvalible = true;
            AnalogMax = max;
            AnalogSetPoint = setPoint;

            int openParen = name.IndexOf('(');
            int closeParen = name.IndexOf(')');
            // "Current (A)" gives Units "A" and Name "Current". Empty brackets, a missing bracket,
            // or ')' before '(' fall back to "V" and keep the whole name.
            if (openParen >= 0 && closeParen >= 0 && closeParen - openParen > 1)
            {
                Units = name.Substring(openParen + 1, closeParen - openParen - 1);
                Name = name.Substring(0, openParen).TrimEnd();
            }
            else
            {
                Units = "V";
                Name = name;
            }

            
            Logger.Log(LogType.Connection, $"[{SerialNumber}] Aux Analog output created with the following parameters: \n" +
                $"\t Name: {Name} \n\t Units: {Units}" +
                $"\n\t SetPoint: {AnalogSetPoint} \n\t Maximum value: {AnalogMax}");
        }
        /// <summary>
        /// Initializes pwm for this laser controller.
        /// </summary>
        /// <param name="min">The minimum output frequency.</param>
        /// <param name="max">The maximum output frequency.</param>
        public void InitModulationOutput(float min, float max)
        {
            // The flag is set first so that SetPwmValues does not return early and MaxPulseWidth
            // uses the frequency. Both limits are set before the frequency so the range check
            // passes. Assigning the minimum then sends the initial values, with PWM disabled
            // unless it was enabled before.
            _pwmAvailable = true;
            PwmMaximum = max;
            PwmMinimum = min;
            PwmFrequency = min;

            Logger.Log(LogType.Connection, $"[{SerialNumber}] Aux PWM output created with the following parameters: \n" +
                $"\t Maximum Frequency: {PwmMaximum} \n\t Minimum Frequency: {PwmMinimum}");
        }

        /// <summary>
        /// Sets the pwm values on the driver board.
        /// </summary>
        private void SetPwmValues()
        {
            if (!PwmAvailable)
                return;
            // Frequency is in Hz and the period in microseconds, so 1000 Hz gives 1000 and 3000 Hz
            // gives 333.33. The cast below truncates the period to 333, but the duty value uses
            // the unrounded period.
            double Period = 1000000 / PwmFrequency;
            // Pulse width is in milliseconds, so times 1000 gives microseconds. Dividing by the
            // period gives the duty fraction, scaled to 16 bits. At 1000 Hz, 0.5 ms gives 500 /
            // 1000 * 65536 = 32768. A full-period pulse gives 65536, which the next line caps to
            // 65535. Ceiling makes any nonzero pulse at least 1.
            UInt32 duty = (UInt32)Math.Ceiling(PwmPulseWidth * 1000 / Period * 65536);
            if (duty > UInt16.MaxValue)
                duty = UInt16.MaxValue;

            LaserError les;
            try
            {
                les = _arduino.SetAuxPwmVals(
                    PwmEnabled, (UInt32)Period, (UInt16)duty);
            }
            catch(TimeoutException)
            {
                les = LaserError.NoComm;
            }
            if(les != LaserError.OK)
            {
                Logger.LogLaserError(les, SerialNumber, "Error Setting PWM values");
                AuxOutputError?.Invoke(this, new LaserErrorEventArgs(
                    new FullLaserError(LaserErrorSource.ArduinoCmd, les)));
            }
            else
            {
                Logger.Log(LogType.User, $"[{SerialNumber}] Set auxilary pwm values to " +
                    $"Enabled: {PwmEnabled}, Period: {Period}, Pulse Width: {duty}");
            }
        }
    }
}
