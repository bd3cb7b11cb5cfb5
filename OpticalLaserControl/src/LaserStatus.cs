namespace OpticalLaserControl
{
    /// <summary>
    /// ErrorOn marks an error reported while the laser is on, which is distinct from the plain
    /// Error state.
    /// </summary>
    public enum LaserStatus
    {
        On,
        Off,
        Error,
        ErrorOn,   // Didn't exist in O_L_C
        /// <summary>
        /// Default until the first real status is known.
        /// </summary>
        Placeholder   // State was never initialized
    }
}
