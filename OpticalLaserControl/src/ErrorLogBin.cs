/*
 * Defines packed binary records for laser state and the error log. Every field sits at a fixed
 * byte offset with Pack = 1, so there is no padding and the offsets themselves are the byte
 * layout. The three-byte FullLaserErrorBin is the shared building block: it is nested at the start
 * of each global state variant and inside each error log entry. FullLaserError_CV carries the same
 * three bytes, but without explicit offsets.
 */
using System.Runtime.InteropServices;

namespace OpticalLaserControl
{

    /// <summary>
    /// The three-byte error fills offsets 0 to 2, seven one-byte flags and counts fill 3 to 9, and
    /// a four-byte float starts at offset 10.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 13)]
    public struct GStateBin5_0
    {
        [FieldOffset(0)] public FullLaserErrorBin Error;
        [FieldOffset(3)] public byte Interlock;
        [FieldOffset(4)] public byte IsLaserOn;
        [FieldOffset(5)] public byte IsPilotOn;
        [FieldOffset(6)] public byte ExtCtrlMode;
        [FieldOffset(7)] public byte IsAPCOn;
        [FieldOffset(8)] public byte StageCnt;
        [FieldOffset(9)] public byte SensorCnt;
        [FieldOffset(10)] public float OutputPower;
    };

    /// <summary>
    /// Keeps every GStateBin5_0 offset unchanged and adds one more byte, PowerLock, at offset 14,
    /// right after the float.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 14)]
    public struct GStateBin5_2
    {
        [FieldOffset(0)] public FullLaserErrorBin Error;
        [FieldOffset(3)] public byte Interlock;
        [FieldOffset(4)] public byte IsLaserOn;
        [FieldOffset(5)] public byte IsPilotOn;
        [FieldOffset(6)] public byte ExtCtrlMode;
        [FieldOffset(7)] public byte IsAPCOn;
        [FieldOffset(8)] public byte StageCnt;
        [FieldOffset(9)] public byte SensorCnt;
        [FieldOffset(10)] public float OutputPower;
        [FieldOffset(14)] public byte PowerLock;
    };

    /// <summary>
    /// Repeats the GStateBin5_2 offsets and adds IsTPCOn at offset 15, so the shared fields read
    /// from the same bytes in all three variants.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 15)]
    public struct GStateBin6_0
    {
        [FieldOffset(0)] public FullLaserErrorBin Error;
        [FieldOffset(3)] public byte Interlock;
        [FieldOffset(4)] public byte IsLaserOn;
        [FieldOffset(5)] public byte IsPilotOn;
        [FieldOffset(6)] public byte ExtCtrlMode;
        [FieldOffset(7)] public byte IsAPCOn;
        [FieldOffset(8)] public byte StageCnt;
        [FieldOffset(9)] public byte SensorCnt;
        [FieldOffset(10)] public float OutputPower;
        [FieldOffset(14)] public byte PowerLock;
        [FieldOffset(15)] public byte IsTPCOn;
    }

    /// <summary>
    /// The error byte and enable flag take offsets 0 and 1, the float current takes 2 to 5, and the
    /// stage byte sits at 6, which gives seven bytes with no gap.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 7)]
    public struct LDD_StateBin
    {
        [FieldOffset(0)] public byte Error;
        [FieldOffset(1)] public byte IsEnabled;
        [FieldOffset(2)] public float AmpsVal;
        [FieldOffset(6)] public byte Stage;
    }



    /// <summary>
    /// One ErrorIndex byte comes first, followed by fifty four-byte entries. Entry n starts at 1 +
    /// 4 * (n - 1), so ele1 starts at 1 and ele50 at 197, and ele50 ends at byte 200, which gives
    /// the total size of 201.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 201)]
    public struct ErrorLogBin
    {
        [FieldOffset(0)] public byte ErrorIndex;
        [FieldOffset(1)] public ErrorLogEntryBin ele1;
        [FieldOffset(5)] public ErrorLogEntryBin ele2;
        [FieldOffset(9)] public ErrorLogEntryBin ele3;
        [FieldOffset(13)] public ErrorLogEntryBin ele4;
        [FieldOffset(17)] public ErrorLogEntryBin ele5;
        [FieldOffset(21)] public ErrorLogEntryBin ele6;
        [FieldOffset(25)] public ErrorLogEntryBin ele7;
        [FieldOffset(29)] public ErrorLogEntryBin ele8;
        [FieldOffset(33)] public ErrorLogEntryBin ele9;
        [FieldOffset(37)] public ErrorLogEntryBin ele10;
        [FieldOffset(41)] public ErrorLogEntryBin ele11;
        [FieldOffset(45)] public ErrorLogEntryBin ele12;
        [FieldOffset(49)] public ErrorLogEntryBin ele13;
        [FieldOffset(53)] public ErrorLogEntryBin ele14;
        [FieldOffset(57)] public ErrorLogEntryBin ele15;
        [FieldOffset(61)] public ErrorLogEntryBin ele16;
        [FieldOffset(65)] public ErrorLogEntryBin ele17;
        [FieldOffset(69)] public ErrorLogEntryBin ele18;
        [FieldOffset(73)] public ErrorLogEntryBin ele19;
        [FieldOffset(77)] public ErrorLogEntryBin ele20;
        [FieldOffset(81)] public ErrorLogEntryBin ele21;
        [FieldOffset(85)] public ErrorLogEntryBin ele22;
        [FieldOffset(89)] public ErrorLogEntryBin ele23;
        [FieldOffset(93)] public ErrorLogEntryBin ele24;
        [FieldOffset(97)] public ErrorLogEntryBin ele25;
        [FieldOffset(101)] public ErrorLogEntryBin ele26;
        [FieldOffset(105)] public ErrorLogEntryBin ele27;
        [FieldOffset(109)] public ErrorLogEntryBin ele28;
        [FieldOffset(113)] public ErrorLogEntryBin ele29;
        [FieldOffset(117)] public ErrorLogEntryBin ele30;
        [FieldOffset(121)] public ErrorLogEntryBin ele31;
        [FieldOffset(125)] public ErrorLogEntryBin ele32;
        [FieldOffset(129)] public ErrorLogEntryBin ele33;
        [FieldOffset(133)] public ErrorLogEntryBin ele34;
        [FieldOffset(137)] public ErrorLogEntryBin ele35;
        [FieldOffset(141)] public ErrorLogEntryBin ele36;
        [FieldOffset(145)] public ErrorLogEntryBin ele37;
        [FieldOffset(149)] public ErrorLogEntryBin ele38;
        [FieldOffset(153)] public ErrorLogEntryBin ele39;
        [FieldOffset(157)] public ErrorLogEntryBin ele40;
        [FieldOffset(161)] public ErrorLogEntryBin ele41;
        [FieldOffset(165)] public ErrorLogEntryBin ele42;
        [FieldOffset(169)] public ErrorLogEntryBin ele43;
        [FieldOffset(173)] public ErrorLogEntryBin ele44;
        [FieldOffset(177)] public ErrorLogEntryBin ele45;
        [FieldOffset(181)] public ErrorLogEntryBin ele46;
        [FieldOffset(185)] public ErrorLogEntryBin ele47;
        [FieldOffset(189)] public ErrorLogEntryBin ele48;
        [FieldOffset(193)] public ErrorLogEntryBin ele49;
        [FieldOffset(197)] public ErrorLogEntryBin ele50;
    }
    /// <summary>
    /// An Index byte at offset 0 is followed by the three-byte error at 1 to 3. The resulting
    /// four-byte size is the stride between consecutive ErrorLogBin entries.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 4)]
    public struct ErrorLogEntryBin
    {
        [FieldOffset(0)] public byte Index;
        [FieldOffset(1)] public FullLaserErrorBin Error;
    }

    /// <summary>
    /// Holds the same three byte fields as FullLaserErrorBin, but uses the default sequential
    /// struct layout instead of explicit offsets.
    /// </summary>
    public struct FullLaserError_CV
    {
        public byte Err;
        public byte CLevel;
        public byte Idx;
    };

    /// <summary>
    /// Three single-byte fields sit at 0, 1 and 2. This three-byte size is why the global state
    /// flags begin at offset 3 and why a log entry is 1 + 3 = 4 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 3)]
    public struct FullLaserErrorBin
    {
        [FieldOffset(0)] public byte Err;
        [FieldOffset(1)] public byte CLevel;
        [FieldOffset(2)] public byte Idx;
    };
}
