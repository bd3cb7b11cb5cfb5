using System;
using System.Runtime.InteropServices;

namespace OpticalLaserControl
{


    /// <summary>
    /// 26 bytes, with the last field ConvertAmps at 18 + 8. Offsets must match the firmware's LDD
    /// record exactly.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 26)]
    public struct LDD_CV
    {
        /// <summary>
        /// A single byte, so the stage number must fit in 0 to 255.
        /// </summary>
        [FieldOffset(0)]
        public byte Stage;              // Stage which controls it. Filled on the Cyrano end.
                                        // Range is 0-4 based. 
        [FieldOffset(1)]
        public ChipChannel_CV DOPin_Enable;     // DAC channel that controls the laser. Blade only has 1.
                                                // Sets and Gets when you change from Cyrano. 
        [FieldOffset(3)]
        public byte DIPin_PEnable;      // Filled in at Construction.
                                        // Not used unless the enable type is GPIO
        [FieldOffset(4)]
        public float MaxAmps;
        /// <summary>
        /// Floats at offsets 4 and 8 are unaligned. That is allowed because the layout is explicit
        /// with Pack = 1.
        /// </summary>
        [FieldOffset(8)]
        public float DefaultAmps;
        /// <summary>
        /// A byte flag rather than bool, to keep a fixed 1-byte wire size.
        /// </summary>
        [FieldOffset(12)]
        public byte LockAmps;
        // Hardware
        // There are outputs that need to be created even if not enabled.

        // Settable
        [FieldOffset(13)]
        public byte ErrSensor;     // Filled in at Construction
                                   // Sets and Gets when you change from Cyrano. 
        [FieldOffset(14)]
        public ChipChannel_CV DAC_Amps;         // DAC channel for power settings. Not set by Cyrano
        /// <summary>
        /// Each ChipChannel_CV takes 2 bytes, so these channel fields occupy 14 to 17.
        /// </summary>
        [FieldOffset(16)]
        public ChipChannel_CV ADC_DACLoopback;  // ADC channel for loopbacks
        /// <summary>
        /// Ends the record at byte 26.
        /// </summary>
        [FieldOffset(18)]
        public Convert_CV ConvertAmps;

    };
}
