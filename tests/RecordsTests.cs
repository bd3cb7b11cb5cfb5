/*
 * Builds byte buffers in the layouts the firmware sends and decodes them with
 * BinaryInputCommand.GetFromBytes into GState and ErrorLogList, checking that each field lands
 * where expected. It also writes a minimal version 5.0 configuration to a temp file and checks
 * that DataWriter.WriteToArduino rejects a bad percent-to-watts power table. The table check runs
 * before anything is sent, so no controller is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommandMessenger;
using OpticalLaserControl;
using Xunit;

namespace Tests
{
    public class RecordsTests
    {
        // Error AuxOverTemp (4) on Stage1 index 2, interlock, laser on, ext. control, 12.5 W,
        // then the PowerLock and IsTPCOn bytes that only 5.2 and 6.0 send.
        private static byte[] GStateBytes()
        {
            // The buffer is 16 bytes: ten single-byte fields, then a four-byte float at offset 10,
            // then the two 6.0-only flags at offsets 14 and 15.
            var bytes = new byte[16];
            // Bytes 0 to 2 are error 4, component type 1 and index 2. Bytes 3 to 7 (1, 1, 0, 1, 0)
            // are the five flags that the decode test reads back as true, true, false, true,
            // false.
            new byte[] { 4, 1, 2, 1, 1, 0, 1, 0, 2, 3 }.CopyTo(bytes, 0);
            // BitConverter writes in the machine's byte order, which is the order the decode below
            // reads back, giving 12.5 exactly.
            BitConverter.GetBytes(12.5f).CopyTo(bytes, 10);
            bytes[14] = 1;
            bytes[15] = 1;
            return bytes;
        }

        [Fact]
        public void GStateDecodesEachFirmwareRecord()
        {
            // The 6.0 record covers all 16 bytes, so PowerLock and IsTPCOn are read from bytes 14
            // and 15.
            var state = new GState(BinaryInputCommand.GetFromBytes<GStateBin6_0>(GStateBytes(), 0));
            Assert.Equal(LaserError.AuxOverTemp, state.Error.Err);
            Assert.Equal(ComponentType.Stage1, state.Error.CType);
            Assert.Equal(2, state.Error.Idx);
            Assert.Equal(new[] { true, true, false, true, false, true, true },
                new[] { state.Interlock, state.IsLaserOn, state.IsPilotOn, state.ExtCtrlMode, state.IsAPCOn, state.PowerLock, state.IsTPCOn });
            Assert.Equal(12.5f, state.OutputPower);

            // 5.0 has neither PowerLock nor IsTPCOn, whatever bytes follow its record.
            var old = new GState(BinaryInputCommand.GetFromBytes<GStateBin5_0>(GStateBytes(), 0));
            Assert.True(old.IsLaserOn);
            // Bytes 14 and 15 are both 1, yet both flags are false, which shows the 5.0 record
            // does not read them.
            Assert.False(old.PowerLock || old.IsTPCOn);
        }

        [Fact]
        public void ErrorLogListDecodesIndexAndEntries()
        {
            // The buffer is 201 bytes: the ErrorIndex byte, then 50 entries of 4 bytes each. The
            // last entry starts at 1 + 4 × 49 = 197.
            var bytes = new byte[201];
            bytes[0] = 7;
            // The 50th entry: log index 9, PyroOverTemp (31) from sensor (8) 2.
            new byte[] { 9, 31, 8, 2 }.CopyTo(bytes, 1 + 4 * 49);

            var list = new ErrorLogList(BinaryInputCommand.GetFromBytes<ErrorLogBin>(bytes, 0));

            Assert.Equal(7, list.ErrorIndex);
            Assert.Equal(9, list.Log[49].Index);
            Assert.Equal(LaserError.PyroOverTemp, list.Log[49].Error.Err);
            Assert.Equal(ComponentType.Sensor, list.Log[49].Error.CType);
            Assert.Equal(2, list.Log[49].Error.Idx);
            // Entry 0 is left all zero and decodes to LaserError.OK, so empty log slots read as no
            // error.
            Assert.Equal(LaserError.OK, list.Log[0].Error.Err);
        }

        // A minimal firmware 5.0 configuration: an ADC, a GPIO expander and a DAC, the 38 global
        // rows (the first is skipped), no sensors, one LDD and a two-row power table.
        private static readonly string ConfigCsv = string.Join("\n",
            "ChipName,ChipIdx,Type,DOpin_SS,GPIO_ChipIdx",
            "ADC,0,0,255,255",
            "GPIO,1,19,53,255",
            "DAC,2,8,49,1",
            "Global Parameter,Value",
            "Parameter,Value",
            "FinalStageName,Amp", "SerialNum,1234", "DIPin_Interlock,2", "StageOnWaitTime,100",
            "StageOffWaitTime,100", "CommErrorDelay,100", "DAC_BadRange,100", "ADC_DeadBand,5",
            "LD_LaseThreshold,5", "PowerSensorDelay,100", "DIPin_ReversePEnable,255", "DIPin_Aux,255",
            "ExternalModeDefault,0", "LockExternalMode,0", "DOPin_PowerKnobSwitch,255",
            "UsePowerKnobPassthru,0", "DAC_PowerMonitor.ChipIdx,255", "DAC_PowerMonitor.Channel,0",
            "DIPin_LaserEnable,255", "DOPin_Error,255", "DIPin_ErrorReset,255", "DIPin_LaserEnabled,255",
            "DOPin_ExtCtrlMode,255", "DOPin_Ready,255", "DIPin_PilotLaser,255", "DOPin_PilotLaser,255",
            "DIPin_Gate,255", "APC_Avail,0", "APC_Default,0", "APC_Gain,0", "LCSensorIndex,255",
            "AuxModMax,0", "AuxModMin,0", "AuxAnalogOutput,255", "LaserEnabledBlinkTime,0",
            "LaserEnabledBlinkPeriod,0", "ShowPowerLabel,0",
            "SensorName,Index,Type",
            "LDDName,Index,EnChip,EnCh,PEnable,DacChip,DacCh,AdcChip,AdcCh,Stage,MaxAmps,DefAmps,Lock,ErrSensor,M,B",
            "LD1,0,1,0,255,2,0,0,0,0,10,1,0,255,0.01,0",
            "% SetPoint,Watts",
            "0,0",
            "100,10");

        /// <summary>
        /// The upload (LCDUDEWindow.HandleCsvConfirm) catches these; the table is checked before
        /// anything is sent, so no controller is needed.
        /// </summary>
        [Theory]
        [InlineData("Only one row", new double[] { 0, 0 })]
        [InlineData("missing data points for 0% and 100%", new double[] { 0, 0, 50, 5 })]
        [InlineData("must increase", new double[] { 0, 5, 50, 3, 100, 10 })]
        public void PowerTableRulesStopTheUpload(string message, double[] percentWattsRows)
        {
            string csv = Path.GetTempFileName();
            File.WriteAllText(csv, ConfigCsv);
            try
            {
                // 0x05000000 shifted right by 16 gives 0x0500, major 5 and minor 0, which matches
                // the 5.0 layout of ConfigCsv.
                var writer = new DataWriter(null, 0x05000000, csv);
                // A new list replaces whatever table the constructor set, so only the rows given
                // by the case are checked.
                writer.PowerTable = new List<PowerConvertPoint>();
                // Rows come in pairs, percent then watts. For example, {0, 5, 50, 3, 100, 10}
                // gives 0% → 5 W, 50% → 3 W and 100% → 10 W, where watts fall from 5 to 3 and
                // break the "must increase" rule.
                for (int i = 0; i < percentWattsRows.Length; i += 2)
                    writer.PowerTable.Add(new PowerConvertPoint { Percent = percentWattsRows[i], Watts = percentWattsRows[i + 1] });

                var ex = Record.Exception(() => writer.WriteToArduino());

                Assert.NotNull(ex);
                // Only a fragment of the message is matched, so the rest of the wording can change
                // without breaking the test.
                Assert.Contains(message, ex.Message);
            }
            finally
            {
                // Runs even when an assert fails, so the temp file is always removed.
                File.Delete(csv);
            }
        }
    }
}
