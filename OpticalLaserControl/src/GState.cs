/*
 * Turns any of the three firmware state layouts into one object. Each public constructor passes
 * its fields to the private one, supplying 0 for fields its layout lacks. The private constructor
 * turns each byte flag into a bool and the error fields into a FullLaserError.
 */
namespace OpticalLaserControl
{
    /// <summary>
    /// The controller's global state decoded from a GStateBin. Flags an older firmware does not
    /// send (PowerLock before 5.2, IsTPCOn before 6.0) stay false.
    /// </summary>
    public class GState
    {
        public FullLaserError Error;
        public bool Interlock;
        public bool IsLaserOn;
        public bool IsPilotOn;
        public bool ExtCtrlMode;
        public bool PowerLock;
        public bool IsAPCOn;
        public bool IsTPCOn;
        public float OutputPower;

        /// <summary>
        /// Leaves every flag false, OutputPower at 0 and Error unassigned.
        /// </summary>
        public GState()
        {
        }

        public GState(GStateBin6_0 b)
            : this(b.Error, b.Interlock, b.IsLaserOn, b.IsPilotOn, b.ExtCtrlMode, b.IsAPCOn, b.OutputPower, b.PowerLock, b.IsTPCOn)
        {
        }

        /// <summary>
        /// IsTPCOn is passed as 0, so it reads false; the 5.0 constructor below also passes 0 for
        /// PowerLock.
        /// </summary>
        public GState(GStateBin5_2 b)
            : this(b.Error, b.Interlock, b.IsLaserOn, b.IsPilotOn, b.ExtCtrlMode, b.IsAPCOn, b.OutputPower, b.PowerLock, 0)
        {
        }

        public GState(GStateBin5_0 b)
            : this(b.Error, b.Interlock, b.IsLaserOn, b.IsPilotOn, b.ExtCtrlMode, b.IsAPCOn, b.OutputPower, 0, 0)
        {
        }

        private GState(FullLaserErrorBin error, byte interlock, byte isLaserOn, byte isPilotOn, byte extCtrlMode,
                       byte isAPCOn, float outputPower, byte powerLock, byte isTPCOn)
        {
            // CLevel carries the ComponentType, as in the unsolicited error message.
            Error = new FullLaserError(LaserErrorSource.ArduinoCmd, (LaserError)error.Err, (ComponentType)error.CLevel, error.Idx);
            // Any nonzero byte counts as true, so 1 and 255 both give true.
            Interlock = interlock != 0;
            IsLaserOn = isLaserOn != 0;
            IsPilotOn = isPilotOn != 0;
            ExtCtrlMode = extCtrlMode != 0;
            IsAPCOn = isAPCOn != 0;
            OutputPower = outputPower;
            PowerLock = powerLock != 0;
            IsTPCOn = isTPCOn != 0;
        }
    }
}
