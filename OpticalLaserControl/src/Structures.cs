using System;
using OxyPlot;
using System.Runtime.InteropServices;

namespace OpticalLaserControl
{
    /// <summary>
    /// Two bytes identifying a chip by aggregated index and a channel or sub-address on it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 2)]
    public struct ChipChannel_CV
    {
        [FieldOffset(0)] public byte ChipIdx;       // Zero based, aggregated chip index from all chips in govserning stage.
                               // Used to lookup the actual chip data
        [FieldOffset(1)] public byte Channel;       // I2C only, I2C Sub Address/register to write/read
    }

    /// <summary>
    /// Values are grouped by range: ADCs below 8, DACs from 8 and GPIO from 16. DACType_LaserBlade
    /// is therefore 10 and GPIOType_I2C is 17.
    /// </summary>
    public enum ChipType
    {
        ADCType_Arduino,
        ADCType_MCP3208,
        ADCType_ADC128S102,
        /// <summary>
        /// Explicit 4, so 3 is unused in the ADC range.
        /// </summary>
        ADCType_LaserBlade = 4,

        DAC_TYPES = 8,
        DACType_MAX5306 = DAC_TYPES,
        DACType_LaserBlade = DAC_TYPES + 2,

        GPIO_TYPES = 16,
        GPIOType_Arduino = GPIO_TYPES,
        GPIOType_I2C,
        GPIOType_DRDY_Low = 18,
        GPIOType_MCP23017 = 19,
    }

    /// <summary>
    /// Three bytes sent as the oConfigChip payload. Type is stored as a byte holding a ChipType
    /// value.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 3)]
    public struct Chip_CV
    {
        [FieldOffset(0)] public byte Type;      // Pin values match Arduino pin register notation
                           // This index is into ChipType
                           // Read from arduino by hand and config application
        [FieldOffset(1)] public byte DOpin_SS;  // For chips that have multiple inputs (i.e. DACS)
                           // How they select between selects the input to the list.
                           // For I2C, the I2C address.
                           // Only ADCs support Arduino type, which is just some analog pins. 
                           // MCP3208, DAC_MX5306, and GPIO_MCP23017 are used with an SS pin.
                           // I2C uses its own alllocated pins
        [FieldOffset(2)] public byte GPIO_ChipIdx;  // Only for DACs. This is the zero based, aggregated chip index from all chips in
                           // the governing stage. Used to look up the chip the controls the DI bits
                           // that select between. 
    };

    /// <summary>
    /// Stage members equal their stage index, while Global and Sensor use values outside the stage
    /// range.
    /// </summary>
    public enum ComponentType
    {
        Global = 255,
        Stage0 = 0,
        Stage1 = 1,
        Stage2 = 2,
        Stage3 = 3,
        Sensor = 8,
    }

    /// <summary>
    /// Two 4-byte floats with no padding, 8 bytes in total. LDD_CV embeds this at offset 18.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
    public struct Convert_CV
    {
        [FieldOffset(0)] public float M;
        [FieldOffset(4)] public float B;
    }
}
