/*
 * Feeds a controller configuration CSV held in memory to Data.ReadControllerValues. It checks both
 * the stages, LDDs and sensors built from a valid file and the exception thrown when a single rule
 * is broken. Csv is the valid file, with chip, global-parameter, sensor, LDD and power-table
 * sections. Each failing case comes from Csv by one text replacement, so every other row stays
 * valid and only the broken rule can cause the failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using OpticalLaserControl;
using Xunit;

namespace Tests
{
    public class DataTests
    {
        // Layout for firmware below 5.2 (Data(null) parses for version 0): 38 global rows, the
        // first of which the reader skips.
        private const string Csv =
            "ChipName,ChipIdx,Type,DOpin_SS,GPIO_ChipIdx\n" +
            "ArduinoADC,0,0,0,0\n" +
            "Expander,1,19,48,0\n" +
            "Dac,2,8,53,1\n" +
            "Adc,3,1,49,1\n" +
            "Global Parameter,Value\n" +
            "Rows,37\n" +
            "FinalStageName,Amplifier\n" +
            "SerialNum,1234\n" +
            "DIPin_Interlock,2\n" +
            "StageOnWaitTime,100\n" +
            "StageOffWaitTime,100\n" +
            "CommErrorDelay,1000\n" +
            "DAC_BadRange,100\n" +
            "ADC_DeadBand,5\n" +
            "LD_LaseThreshold,10\n" +
            "PowerSensorDelay,100\n" +
            "DIPin_ReversePEnable,255\n" +
            "DIPin_Aux,255\n" +
            "ExternalModeDefault,0\n" +
            "LockExternalMode,0\n" +
            "DOPin_PowerKnobSwitch,255\n" +
            "UsePowerKnobPassthru,0\n" +
            "DAC_PowerMonitor_Chip,255\n" +
            "DAC_PowerMonitor_Channel,0\n" +
            "DIPin_LaserEnable,255\n" +
            "DOPin_Error,255\n" +
            "DIPin_ErrorReset,255\n" +
            "DIPin_LaserEnabled,255\n" +
            "DOPin_ExtCtrlMode,255\n" +
            "DOPin_Ready,255\n" +
            "DIPin_PilotLaser,14\n" +
            "DOPin_PilotLaser,30\n" +
            "DIPin_Gate,255\n" +
            "APC_Avail,0\n" +
            "APC_Default,0\n" +
            "APC_Gain,0\n" +
            "LCSensorIndex,0\n" +
            "AuxModulationMax,0\n" +
            "AuxModulationMin,0\n" +
            "AuxAnalogOutput,255\n" +
            "LaserEnabledBlinkTime,500\n" +
            "LaserEnabledBlinkPeriod,1000\n" +
            "ShowPowerLabel,0\n" +
            "SensorName,Index,Type,Chip,Channel,CLevel,Err,Threshold,IsHighLimit,IsLatching,ShowInGui,Units,M,B\n" +
            "Temp,0,3,0,0,255,7,60,1,1,1,C,1,0\n" +
            "Power,1,4,3,0,0,20,1,0,0,1,W,0.01,0\n" +
            "Pyro,2,8,3,1,8,31,2,1,0,1,C,0.1,0\n" +
            "LDDName,Index,EnChip,EnCh,PEnable,DacChip,DacCh,LoopChip,LoopCh,Stage,MaxAmps,DefaultAmps,LockAmps,ErrSensor,M,B\n" +
            "Seed,0,1,0,255,2,0,3,0,0,5,1,0,255,0.01,0\n" +
            "AmpA,1,1,1,255,2,1,3,1,1,10,2,0,255,0.01,0\n" +
            "AmpB,2,1,2,255,2,2,3,2,1,10,2,0,255,0.01,0\n" +
            "% SetPoint,Watts\n" +
            "0,0\n" +
            "50,5\n" +
            "100,10\n";

        /// <summary>
        /// Parses a CSV through a Data built with null, as the Fact below does, so that a Theory
        /// case can wrap the whole read in Record.Exception.
        /// </summary>
        private static Data Read(string csv)
        {
            var data = new Data(null);
            data.ReadControllerValues(new MemoryStream(Encoding.ASCII.GetBytes(csv)));
            return data;
        }

        [Fact]
        public void ReadControllerValuesBuildsStagesLddsAndSensors()
        {
            var data = new Data(null);
            Assert.Equal(LaserError.OK, data.ReadControllerValues(new MemoryStream(Encoding.ASCII.GetBytes(Csv))));

            Assert.Equal((ushort)1234, data.SerialNumber);
            // The two stages come from the LDD rows' Stage column: Seed has 0, while AmpA and AmpB
            // have 1. The last stage takes its name from the FinalStageName row, Amplifier.
            Assert.Equal(2, data.StageCount);
            Assert.Equal(new[] { "Seed" }, data.Stages[0].LDDs.Select(l => l.LddName));
            Assert.Equal(new[] { "AmpA", "AmpB" }, data.GetFinalStage().LDDs.Select(l => l.LddName));
            Assert.Equal("Amplifier", data.GetFinalStage().StageName);
            Assert.Equal(new[] { "Seed", "AmpA", "AmpB" }, data.LDDs.Select(l => l.LddName));
            Assert.Equal(3, data.SensorCount);
            // Temp is the sensor row whose IsLatching column is 1, so the next assert checks that
            // this flag was carried into the sensor object.
            Assert.Equal("Temp", data.DisplaySensor.SensorName);
            Assert.True(data.DisplaySensor.IsLatching);
            Assert.Equal("Power", data.PowerSensor.SensorName);
            Assert.Equal("Pyro", data.PyrometerSensor.SensorName);
            // Pyro is the third sensor row, and its Index column is 2.
            Assert.Equal(2, data.PyrometerSensorIdx);
            // The CSV gives the pilot laser pins 14 and 30 rather than the 255 that most other pin
            // rows hold.
            Assert.True(data.PilotLaserAvailable);
            Assert.Null(data.AuxOutputs);
            // A line before the first section header belongs to no section.
            Assert.Equal(LaserError.OK, new Data(null).ReadControllerValues(new MemoryStream(Encoding.ASCII.GetBytes("Laser configuration\n" + Csv))));
        }

        [Theory]
        [InlineData("LDDName,Index", "% SetPoint,Index", "FileFormatException")]   // section order
        [InlineData("Dac,2,8,53,1", "Dac,2,8,53", "FileFormatException")]          // column count
        [InlineData("Power,1,", "Power,2,", "ArgumentException")]                  // sensor index
        [InlineData("AmpA,1,1,1,255,2,1,3,1,1,", "AmpA,1,1,1,255,2,1,3,1,2,", "ArgumentException")] // stage skipped
        public void ReadControllerValuesRejectsBrokenRules(string good, string bad, string exception)
        {
            // Replace changes every occurrence, but each good string occurs only once in Csv, so
            // exactly one header or row changes. For example, Power,1 becoming Power,2 leaves
            // sensor indexes 0, 2, 2. Renaming the LDD header to % SetPoint puts a power-table
            // header before the LDD section.
            var ex = Record.Exception(() => Read(Csv.Replace(good, bad)));
            // The exception is matched by its exact type name, so a subclass would not match. A
            // read that throws nothing gives null here and fails.
            Assert.Equal(exception, ex?.GetType().Name);
        }
    }
}
