/*
 * Defines two fixed-size byte layouts of control variables and a way to turn them into readable
 * text. G_CV_5_0 is an 84-byte packed record that can be built field by field from a G_CV_6_0
 * value. Sensor_CV is a 20-byte packed record. Each struct's ToString prints one "Name: value"
 * line per field. Every field sits at a hand-written offset, so adding, removing or resizing a
 * field means moving the offsets of every field after it and updating the declared Size.
 */
using System.Runtime.InteropServices;

namespace OpticalLaserControl
{
    /// <summary>
    /// Explicit layout with Pack = 1 and Size = 84 gives each field an exact byte position with no
    /// padding. The fields fill bytes 0 through 83 with no gaps or overlaps. Any change must keep
    /// the last field (RShiftAmpsToIndex at 83, one byte) ending at the declared size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 84)]
    public struct G_CV_5_0
    {
        [FieldOffset(0)] public uint ConfigID;
        [FieldOffset(4)] public ushort SerialNum;
        [FieldOffset(6)] public byte DIPin_Interlock;
        /// <summary>
        /// Multi-byte fields such as this ushort start at odd offsets (7, 9, 11, 13, 17). They are
        /// deliberately unaligned to match the packed image, so they must not be "tidied" to even
        /// offsets.
        /// </summary>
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
        /// The next field starts at 27, so this ChipChannel_CV must occupy exactly 2 bytes.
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
        /// AuxAnalogOutput spans offsets 48 to 73 because LaserEnabledBlinkTime starts at 74.
        /// LDD_CV must therefore be 26 bytes, or it would overlap or leave a gap.
        /// </summary>
        [FieldOffset(48)] public LDD_CV AuxAnalogOutput;
        [FieldOffset(74)] public ushort LaserEnabledBlinkTime;
        [FieldOffset(76)] public ushort LaserEnabledBlinkPeriod;
        /// <summary>
        /// The 4-byte float covers offsets 78 to 81, leaving the last two single-byte fields at 82
        /// and 83.
        /// </summary>
        [FieldOffset(78)] public float MaxPower;
        [FieldOffset(82)] public byte LShiftAmpsToFullAmps;
        [FieldOffset(83)] public byte RShiftAmpsToIndex;
        /// <summary>
        /// Copies each of the 37 fields by name from a G_CV_6_0, so the result holds the same
        /// values in this layout. In C# before version 11 a struct constructor must assign every
        /// field. A field added to this struct therefore needs a matching assignment here, and
        /// G_CV_6_0 must expose a member of that name and a compatible type.
        /// </summary>
        public G_CV_5_0(G_CV_6_0 fullCV)
        {
            ConfigID = fullCV.ConfigID;
            SerialNum = fullCV.SerialNum;
            DIPin_Interlock = fullCV.DIPin_Interlock;
            StageOnWaitTime = fullCV.StageOnWaitTime;
            StageOffWaitTime = fullCV.StageOffWaitTime ;
            CommErrorDelay = fullCV.CommErrorDelay;
            DAC_BadRange = fullCV.DAC_BadRange;
            ADC_DeadBand = fullCV.ADC_DeadBand;
            LD_LaseThreshold = fullCV.LD_LaseThreshold;
            PowerSensorDelay = fullCV.PowerSensorDelay;
            DIPin_ReversePEnable = fullCV.DIPin_ReversePEnable;
            DIPin_Aux = fullCV.DIPin_Aux;
            ExternalModeDefault = fullCV.ExternalModeDefault;
            LockExternalMode = fullCV.LockExternalMode;
            DOPin_PowerKnobSwitch = fullCV.DOPin_PowerKnobSwitch;
            UsePowerKnobPassthru = fullCV.UsePowerKnobPassthru;
            DAC_PowerMonitor = fullCV.DAC_PowerMonitor;
            DIPin_LaserEnable = fullCV.DIPin_LaserEnable;
            DOPin_Error = fullCV.DOPin_Error;
            DIPin_ErrorReset = fullCV.DIPin_ErrorReset;
            DIPin_LaserEnabled = fullCV.DIPin_LaserEnabled;
            DOPin_ExtCtrlMode = fullCV.DOPin_ExtCtrlMode;
            DOPin_Ready = fullCV.DOPin_Ready;
            DIPin_PilotLaser = fullCV.DIPin_PilotLaser;
            DOPin_PilotLaser = fullCV.DOPin_PilotLaser;
            DIPin_Gate = fullCV.DIPin_Gate;
            APC_Avail = fullCV.APC_Avail;
            APC_Default = fullCV.APC_Default;
            APC_Gain = fullCV.APC_Gain;
            AuxModulationMax = fullCV.AuxModulationMax;
            AuxModulationMin = fullCV.AuxModulationMin;
            AuxAnalogOutput = fullCV.AuxAnalogOutput;
            LaserEnabledBlinkTime = fullCV.LaserEnabledBlinkTime;
            LaserEnabledBlinkPeriod = fullCV.LaserEnabledBlinkPeriod;
            MaxPower = fullCV.MaxPower;
            LShiftAmpsToFullAmps = fullCV.LShiftAmpsToFullAmps;
            RShiftAmpsToIndex = fullCV.RShiftAmpsToIndex;
        }

        /// <summary>
        /// Builds a newline-separated list in declaration order with no trailing newline.
        /// DAC_PowerMonitor and AuxAnalogOutput are interpolated whole, so their text comes from
        /// their own ToString.
        /// </summary>
        public override string ToString()
        {
            return $"ConfigID: {ConfigID}"
            + $"\nSerialNum: {SerialNum}"
            + $"\nDIPin_Interlock: {DIPin_Interlock}"
            + $"\nStageOnWaitTime: {StageOnWaitTime}"
            + $"\nStageOffWaitTime: {StageOffWaitTime}"
            + $"\nCommErrorDelay: {CommErrorDelay}"
            + $"\nDAC_BadRange: {DAC_BadRange}"
            + $"\nADC_DeadBand: {ADC_DeadBand}"
            + $"\nLD_LaseThreshold: {LD_LaseThreshold}"
            + $"\nPowerSensorDelay: {PowerSensorDelay}"
            + $"\nDIPin_ReversePEnable: {DIPin_ReversePEnable}"
            + $"\nDIPin_Aux: {DIPin_Aux}"
            + $"\nExternalModeDefault: {ExternalModeDefault}"
            + $"\nLockExternalMode: {LockExternalMode}"
            + $"\nDOPin_PowerKnobSwitch: {DOPin_PowerKnobSwitch}"
            + $"\nUsePowerKnobPassthru: {UsePowerKnobPassthru}"
            + $"\nDAC_PowerMonitor: {DAC_PowerMonitor}"
            + $"\nDIPin_LaserEnable: {DIPin_LaserEnable}"
            + $"\nDOPin_Error: {DOPin_Error}"
            + $"\nDIPin_ErrorReset: {DIPin_ErrorReset}"
            + $"\nDIPin_LaserEnabled: {DIPin_LaserEnabled}"
            + $"\nDOPin_ExtCtrlMode: {DOPin_ExtCtrlMode}"
            + $"\nDOPin_Ready: {DOPin_Ready}"
            + $"\nDIPin_PilotLaser: {DIPin_PilotLaser}"
            + $"\nDOPin_PilotLaser: {DOPin_PilotLaser}"
            + $"\nDIPin_Gate: {DIPin_Gate}"
            + $"\nAPC_Avail: {APC_Avail}"
            + $"\nAPC_Default: {APC_Default}"
            + $"\nAPC_Gain: {APC_Gain}"
            + $"\nAuxModulationMax: {AuxModulationMax}"
            + $"\nAuxModulationMin: {AuxModulationMin}"
            + $"\nAuxAnalogOutput: {AuxAnalogOutput}"
            + $"\nLaserEnabledBlinkTime: {LaserEnabledBlinkTime}"
            + $"\nLaserEnabledBlinkPeriod: {LaserEnabledBlinkPeriod}"
            + $"\nMaxPower: {MaxPower}"
            + $"\nLShiftAmpsToFullAmps: {LShiftAmpsToFullAmps}"
            + $"\nRShiftAmpsToIndex: {RShiftAmpsToIndex}";
        }
    }

    /// <summary>
    /// A 20-byte packed layout whose offsets run without gaps: a 1-byte Type, 2-byte SensorADC,
    /// 8-byte RawToValConvert, 3-byte ErrorAction, 4-byte Threshold and two 1-byte flags.
    /// 1+2+8+3+4+1+1 = 20.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 20)]
    public struct Sensor_CV
    {
        [FieldOffset(0)] public byte Type;
        [FieldOffset(1)] public ChipChannel_CV SensorADC;
        /// <summary>
        /// Starts at 3 and the next field at 11, so Convert_CV must take exactly 8 bytes.
        /// </summary>
        [FieldOffset(3)] public Convert_CV RawToValConvert;
        /// <summary>
        /// Occupies offsets 11 to 13, so FullLaserError_CV must be 3 bytes. This places the float
        /// Threshold at the unaligned offset 14.
        /// </summary>
        [FieldOffset(11)] public FullLaserError_CV ErrorAction;
        [FieldOffset(14)] public float Threshold;
        [FieldOffset(18)] public byte IsHighLimit;
        [FieldOffset(19)] public byte IsLatching;
        /// <summary>
        /// Unlike G_CV_5_0.ToString, this expands the nested structs member by member (Channel,
        /// ChipIdx, M, B, Err, CLevel, Idx) instead of relying on their own ToString. Members of
        /// those structs not named here are not printed.
        /// </summary>
        public override string ToString()
        {
            return $"Type: {Type}"
            + $"\nSensorADC.Channel: {SensorADC.Channel}"
            + $"\nSensorADC.ChipIdx: {SensorADC.ChipIdx}"
            + $"\nRawToValConvert.M: {RawToValConvert.M}"
            + $"\nRawToValConvert.B: {RawToValConvert.B}"
            + $"\nErrorAction.Err: {ErrorAction.Err}"
            + $"\nErrorAction.CLevel: {ErrorAction.CLevel}"
            + $"\nErrorAction.Idx: {ErrorAction.Idx}"
            + $"\nThreshold: {Threshold}"
            + $"\nIsHighLimit: {IsHighLimit}"
            + $"\nIsLatching: {IsLatching}";
        }
    }
}
