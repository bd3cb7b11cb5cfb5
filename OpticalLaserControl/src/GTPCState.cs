namespace OpticalLaserControl
{
    /// <summary>
    /// The TPC fields last read from the controller, one per TPCField.
    /// </summary>
    public class GTPCState
    {
        public ushort Target { get; set; }
        public ushort Minimum { get; set; }
        public ushort Maximum { get; set; }
        public ushort Active { get; set; }
        public ushort Kp { get; set; }
        public ushort Ki { get; set; }
        public ushort Kd { get; set; }
        public ushort StartDelay { get; set; }
        public ushort Sp { get; set; }
        public ushort Si { get; set; }
        public ushort Sd { get; set; }
    }
}
