/*
 * Mirrors the controller's globals record byte for byte. Explicit offsets with Pack 1 put each
 * field at a fixed position without padding, which is why ushorts sit at odd offsets such as 7 and
 * 9. The two methods step the record down to older layouts, with GetCV_5_2 reusing GetCV_5_0 for
 * its first 84 bytes.
 */
using System.Runtime.InteropServices;

namespace OpticalLaserControl
{
    /// <summary>
    /// The globals record for firmware 6.0: the G_CV_5_0 layout (offsets 0-83) followed by the
    /// fields GlobalParameterReader reads for 5.2 and 6.0, 108 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 108)]
    public struct G_CV_6_0
    {
        [FieldOffset(0)] public uint ConfigID;
        [FieldOffset(4)] public ushort SerialNum;
        [FieldOffset(6)] public byte DIPin_Interlock;
        [FieldOffset(7)] public ushort StageOnWaitTime;
        [FieldOffset(9)] public ushort StageOffWaitTime;
        [FieldOffset(11)] public ushort CommErrorDelay;
        [FieldOffset(13)] public ushort DAC_BadRange;
        [FieldOffset(15)] public byte ADC_DeadBand;
        [FieldOffset(16)] public byte LD_LaseThreshold;
        [FieldOffset(17)] public ushort PowerSensorDelay;
        [FieldOffset(19)] public byte DIPin_ReversePEnable;
        [FieldOffset(20)] public byte DIPin_Aux;
        [FieldOffset(21)] public byte ExternalModeDefault;
        [FieldOffset(22)] public byte LockExternalMode;
        [FieldOffset(23)] public byte DOPin_PowerKnobSwitch;
        [FieldOffset(24)] public byte UsePowerKnobPassthru;
        /// <summary>
        /// The next field starts at 27, so this channel takes two bytes; a larger ChipChannel_CV
        /// would overlap DIPin_LaserEnable.
        /// </summary>
        [FieldOffset(25)] public ChipChannel_CV DAC_PowerMonitor;
        [FieldOffset(27)] public byte DIPin_LaserEnable;
        [FieldOffset(28)] public byte DOPin_Error;
        [FieldOffset(29)] public byte DIPin_ErrorReset;
        [FieldOffset(30)] public byte DIPin_LaserEnabled;
        [FieldOffset(31)] public byte DOPin_ExtCtrlMode;
        [FieldOffset(32)] public byte DOPin_Ready;
        [FieldOffset(33)] public byte DIPin_PilotLaser;
        [FieldOffset(34)] public byte DOPin_PilotLaser;
        [FieldOffset(35)] public byte DIPin_Gate;
        [FieldOffset(36)] public byte APC_Avail;
        [FieldOffset(37)] public byte APC_Default;
        [FieldOffset(38)] public ushort APC_Gain;
        [FieldOffset(40)] public uint AuxModulationMax;
        [FieldOffset(44)] public uint AuxModulationMin;
        /// <summary>
        /// Spans offsets 48 to 73, leaving 26 bytes for LDD_CV before LaserEnabledBlinkTime.
        /// </summary>
        [FieldOffset(48)] public LDD_CV AuxAnalogOutput;
        [FieldOffset(74)] public ushort LaserEnabledBlinkTime;
        [FieldOffset(76)] public ushort LaserEnabledBlinkPeriod;
        [FieldOffset(78)] public float MaxPower;
        [FieldOffset(82)] public byte LShiftAmpsToFullAmps;
        [FieldOffset(83)] public byte RShiftAmpsToIndex;
        /// <summary>
        /// From here the tail is MaxRatedPower (84-85), three 4-byte power lock floats (86-97), two
        /// pyrometer floats (98-105) and PyroReadTime (106-107), which gives the declared Size of
        /// 108.
        /// </summary>
        [FieldOffset(84)] public ushort MaxRatedPower;
        [FieldOffset(86)] public float PowerLock_A;
        [FieldOffset(90)] public float PowerLock_B;
        [FieldOffset(94)] public float PowerLock_C;
        [FieldOffset(98)] public float PyroLowRange;
        [FieldOffset(102)] public float PyroHighRange;
        [FieldOffset(106)] public ushort PyroReadTime;

        /// <summary>
        /// Builds the 5.0 layout through a G_CV_5_0 constructor that takes this record.
        /// </summary>
        public G_CV_5_0 GetCV_5_0()
        {
            return new G_CV_5_0(this);
        }

        /// <summary>
        /// Copies the 5.0 part and the four fields added for 5.2; the pyrometer fields have no
        /// place in the 98-byte layout and are dropped.
        /// </summary>
        public G_CV_5_2 GetCV_5_2()
        {
            return new G_CV_5_2
            {
                CV_5_0 = GetCV_5_0(),
                MaxRatedPower = MaxRatedPower,
                PowerLock_A = PowerLock_A,
                PowerLock_B = PowerLock_B,
                PowerLock_C = PowerLock_C
            };
        }
    }

    /// <summary>
    /// The globals record for firmware 5.2: the 84-byte G_CV_5_0 image followed by MaxRatedPower
    /// and the three power lock coefficients, 98 bytes in all (the same bytes as G_CV_6_0 up to 97).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 98)]
    public struct G_CV_5_2
    {
        /// <summary>
        /// Nested at offset 0, so the 84-byte 5.0 image comes first and MaxRatedPower at 84 follows
        /// it directly.
        /// </summary>
        [FieldOffset(0)] public G_CV_5_0 CV_5_0;
        [FieldOffset(84)] public ushort MaxRatedPower;
        [FieldOffset(86)] public float PowerLock_A;
        [FieldOffset(90)] public float PowerLock_B;
        [FieldOffset(94)] public float PowerLock_C;
    }
}
