namespace OpticalLaserControl
{
    /// <summary>
    /// Pairs the packed LDD record with display and indexing data that is not sent over the wire.
    /// </summary>
    public struct LDDValues
    {
        public LDD_CV LDD_CV;
        public string Name;
        public int Index;       // Zero based, aggregated stage values
        /// <summary>
        /// Position within its own stage, whereas Index counts across all stages.
        /// </summary>
        public int IndexInStage;
    }
}
