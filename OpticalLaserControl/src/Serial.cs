/*
 * Defines sensor and stage data types: enums naming sensor kinds and control fields, plain structs
 * holding sensor readings and display settings, and explicit-layout structs whose fixed byte
 * offsets map a packed binary record field by field. The binary structs hold raw bytes and
 * integers, while the plain state struct holds a LaserError and a float.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Management;
using CommandMessenger;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using System.Xml.Serialization;

namespace OpticalLaserControl
{
    public enum SensorType
    {
        Generic = 0x00,
        GenericThresh = 0x01,
        GenericDeriv = 0x02,
        Thermistor = 0x03,
        OutputPower = 0x04,
        PowerKnob = 0x05,
        Digital = 0x06,
        Scatter = 0x07,
        Pyrometer = 0x08
    };



    public struct Sensor_State
    {
        public LaserError Err;
        public float Val;

    };

    /// <summary>
    /// Pack 1 with offsets 0 and 1 gives exactly 5 bytes: one error byte followed directly by a
    /// 4-byte float, with no padding.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(LayoutKind.Explicit, Pack = 1, Size = 5)]
    public struct Sensor_StateBin
    {
        [FieldOffset(0)]
        public byte Err;
        [FieldOffset(1)]
        public float Val;
    };

    /// <summary>
    /// Four single bytes at offsets 0 to 3, then a 2-byte UInt16 at offset 4, for 6 bytes in total.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(LayoutKind.Explicit, Pack = 1, Size = 6)]
    public struct Stage_StateBin
    {
        [FieldOffset(0)]
        public byte Error;
        [FieldOffset(1)]
        public byte LDDCount;
        [FieldOffset(2)]
        public byte LDDEnabledCount;
        [FieldOffset(3)]
        public byte IsHwEnabled;
        [FieldOffset(4)]
        public UInt16 PowerPercent;



    }


    /// <summary>
    /// Four UInt16 fields at offsets 0, 2, 4 and 6 fill the 8 bytes.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
    public struct PowerCorrectionFactors
    {
        [FieldOffset(0)]
        public UInt16 PercentPowerToAmps;
        [FieldOffset(2)]
        public UInt16 AmpsToPercentPower;
        [FieldOffset(4)]
        public UInt16 PowerSensorRawToPercentPower;
        [FieldOffset(6)]
        public UInt16 Unused;
    }

    public struct SensorValues
    {
        public Sensor_CV sensor_CV;
        public string Name;
        public bool ShowInGui;
        public string Units;
        public int Index;
    }

    public enum TPCField
    {
        Target,
        Minimum,
        Maximum,
        Active,
        CheckMin,
        Kp,
        Ki,
        Kd,
        StartDelay,
        Sp,
        Si,
        Sd
    }
}
