/*
 * Copies an LDD_StateBin into typed fields: Error is cast to LaserError, any nonzero IsEnabled
 * byte becomes true, and amps and stage are copied unchanged.
 */
namespace OpticalLaserControl
{
    /// <summary>
    /// An LDD's state decoded from LDD_StateBin.
    /// </summary>
    public struct LDD_State
    {
        public LaserError Error;
        public bool IsEnabled;
        public float AmpsVal;
        public byte Stage;

        public LDD_State(LDD_StateBin b)
        {
            Error = (LaserError)b.Error;
            IsEnabled = b.IsEnabled != 0;
            AmpsVal = b.AmpsVal;
            Stage = b.Stage;
        }
    }
}
