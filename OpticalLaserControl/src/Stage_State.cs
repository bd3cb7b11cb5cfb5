namespace OpticalLaserControl
{
    /// <summary>
    /// A stage's state decoded from Stage_StateBin; PowerPercent is 0 to 100.
    /// </summary>
    public struct Stage_State
    {
        public LaserError Error;
        public byte LDDCount;
        public byte LDDEnabledCount;
        public bool IsHwEnabled;
        public float PowerPercent;
    }
}
