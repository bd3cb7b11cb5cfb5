using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpticalLaserControl
{
    /// <summary>
    /// Parses a configuration CSV once in the constructor, then on WriteToArduino builds the power
    /// calibration tables and uploads all settings to the controller.
    /// </summary>
    internal class DataWriter
    {
        ArduinoController _arduino;

        uint MaxAmpsRaw;
        double MaxAmps;

        public uint FirmwareVersion { get; private set; }

        // Holds the information from the CSV file
        List<Chip_CV> Chip_CVs { get; set; }

        public List<Sensor_CV> Sensor_CVs { get; set; }

        /// <summary>
        /// Stays -1 when no OutputPower sensor is in the CSV, and then no sensor conversion is
        /// rewritten during upload.
        /// </summary>
        int PowerSensorIndex = -1;

        public List<LDD_CV> LDD_CVs { get; set; }

        public List<PowerConvertPoint> PowerTable { get; set; }

        public G_CV_6_0 Global_CV { get; set; }
        float MaxPower;
        string CsvFileName;

        public DataWriter(ArduinoController arduino, uint firmwareVersion, string csvFilePath) {
            CsvFileName = csvFilePath;
            _arduino = arduino;
            FirmwareVersion = firmwareVersion;

            DataReader r = new DataReader(firmwareVersion, 0);

            FileStream fs = new FileStream(csvFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            r.Parse(fs);
            Chip_CVs = r.ReadChips();

            GlobalParameterReader globalConfig = r.ReadGlobals();

            List<SensorValues> sensors = r.ReadSensors();
            List<Sensor_CV> sensorCVs = new List<Sensor_CV>();
            foreach (SensorValues sv in sensors)
            {
                sensorCVs.Add(sv.sensor_CV);
                if (sv.sensor_CV.Type == (byte)SensorType.OutputPower)
                {
                    PowerSensorIndex = sv.Index;
                }
            }
            Sensor_CVs = sensorCVs;

            List<LDDValues> lddValues = r.ReadLDDs();
            LDD_CVs = new List<LDD_CV>();
            // Only the LDDs in the highest stage add to MaxAmps and MaxAmpsRaw. Max throws if the
            // CSV lists no LDDs.
            int maxStage = lddValues.Max(x => x.LDD_CV.Stage);

            foreach (LDDValues lv in lddValues)
            {
                // The LDD whose index matches the CSV's aux analog output index is copied into the
                // global config, replacing the 0xff placeholder set by GlobalParameterReader.
                if (lv.Index == globalConfig.auxAnalogOutput)
                {
                    globalConfig.GlobalConfig.AuxAnalogOutput = lv.LDD_CV;
                }
                LDD_CVs.Add(lv.LDD_CV);

                if (lv.LDD_CV.Stage == maxStage)
                {
                    MaxAmps += lv.LDD_CV.MaxAmps;
                    // Inverts the LDD's Amps = M*raw + B line to get the raw DAC count for
                    // MaxAmps, rounding by +0.5. For example, M=0.01, B=0 and MaxAmps=20 give
                    // 2000.5, which truncates to 2000.
                    float lddMaxAmpsRaw = ((lv.LDD_CV.MaxAmps - lv.LDD_CV.ConvertAmps.B) * (1 / lv.LDD_CV.ConvertAmps.M)) + 0.5f;
                    // Clamps to the 12-bit DAC range 0..4095 before it is summed into MaxAmpsRaw.
                    if (lddMaxAmpsRaw < 0)
                        lddMaxAmpsRaw = 0;
                    if (lddMaxAmpsRaw > 4095)
                        lddMaxAmpsRaw = 4095;

                    MaxAmpsRaw += (ushort)lddMaxAmpsRaw;
                }
            }
            Global_CV = globalConfig.GlobalConfig;

            PowerTable = r.ReadPowerTable();
            // An empty table is padded later by PrepPowerConvertTable, so MaxPower is taken here
            // from the table as read, before that padding. Rows may come in any order; the
            // highest power is that of the 100% row once the table is sorted and checked.
            if(PowerTable.Count == 0) {
                MaxPower = 4096f; // This is for compatibility with the pyro sensor.
            }
            else {
                MaxPower = (float)PowerTable.Max(x => x.Watts);
            }            
        }

        public LaserError WriteToArduino() //This function returns the laser error so we can update the upload bar for error checking
        {
            // We have to copy the read global values as the power conversion values are
            // determined by the laser that is connected and the Power Conversion Table.
            G_CV_6_0 myGlobals = Global_CV;

            Logger.Log(LogType.Connection, "Uploading Configuration to Arduino.");
            Logger.Log(LogType.Connection, "MaxAmps = " + MaxAmps + ", MaxAmpsRaw = " + MaxAmpsRaw);

            // This must be captured before PrepPowerConvertTable, because that call adds two
            // default rows when the table is empty.
            bool generateDefaultTable = PowerTable.Count == 0;

            // The table is sorted, validated and possibly padded in place, so every step below
            // sees the prepared table.
            PrepPowerConvertTable(PowerTable, MaxAmps);
            myGlobals.MaxPower = MaxPower;

            // The shift counts are written straight into the local copy of the globals, which is
            // then uploaded with the table.
            PowerCorrectionFactors[] table = GeneratePowerCorrectionTable(
                    PowerTable, MaxAmpsRaw, out myGlobals.LShiftAmpsToFullAmps, out myGlobals.RShiftAmpsToIndex);

            Logger.Log(LogType.Connection, "Generated Power Correction Table");

            if (PowerSensorIndex >= 0) {
                Sensor_CV p = Sensor_CVs[PowerSensorIndex];
                // ?  (All power curve results is "1") : (The Zeroth value is the number entered as the lower bound)
                double power0 = PowerTable[0].Watts;
                p.RawToValConvert.B = generateDefaultTable ? 0 : (float)power0;

                // This maps the sensor's 0..4096 raw range linearly onto the table's
                // lowest-to-highest watts. For example, 0 W to 40 W gives M = 40/4096, about
                // 0.00977 W per count.
                p.RawToValConvert.M = generateDefaultTable ? 1 : (float)(PowerTable[PowerTable.Count-1].Watts - power0) / 
                                   4096f;
                Sensor_CVs[PowerSensorIndex] = p;
            }

            // The config ID is a checksum of the file contents; Data.VerifyCRC computes it the same way.
            myGlobals.ConfigID = CRC32.Compute(File.ReadAllText(CsvFileName));
            Logger.Log(LogType.Firmware, "Sending new Config to Laser Controller");

            // How we send the stream depends on the version -> go down to the base and send it out
            Stream csv = GetVersionSpecificCSVStream();
            LaserError retVal = _arduino.ArduinoConfig(Chip_CVs, LDD_CVs, myGlobals, Sensor_CVs, table, csv);

            Logger.Log(LogType.Connection, "Configuration Upload completed with RetVal = " + retVal);
            return retVal;
        }

        /// Templetizing the config upload process to go more version proof
        private Stream GetVersionSpecificCSVStream() {
            return new FileStream(CsvFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }


        /// <summary>
        /// Rules for the table: it needs 0 rows or at least 2, it must contain 0% and 100% after
        /// sorting, values must be non-negative, and all three columns must strictly increase. An
        /// empty table becomes 0%→0 W and 100%→maxAmps watts.
        /// </summary>
        void PrepPowerConvertTable(List<PowerConvertPoint> tableIn, double maxAmps)
        {
            bool powerSensorValuesAreMissing;

            if (tableIn.Count == 0)
            {
                tableIn.Add(new PowerConvertPoint { Percent = 0, Watts = 0, PowerSensor = 0 });
                tableIn.Add(new PowerConvertPoint { Percent = 100, Watts = maxAmps, PowerSensor = 4095 });
            }
            else if(tableIn.Count == 1)
            {
                throw new FileFormatException("Only one row of power conversion table read; must be 0 or >2 data points.");
            }

            // Sensor values count as missing only when both the first and the last rows read 0.
            // This check is made before sorting, so it looks at the file's row order.
            powerSensorValuesAreMissing = tableIn[0].PowerSensor == 0 && tableIn[tableIn.Count - 1].PowerSensor == 0;
            tableIn.Sort(new PowerConvertPointComparison());

            if(tableIn[0].Percent != 0 || tableIn[tableIn.Count-1].Percent != 100)
            {
                throw new ArgumentException("Power Conversion table is missing data points for 0% and 100%.");
            }

            double lastPercent = tableIn[0].Percent;
            double lastPower = tableIn[0].Watts;
            double lastPowerSensor = tableIn[0].PowerSensor;

            if (lastPercent < 0 || lastPower < 0 || lastPowerSensor < 0) {
                throw new ArgumentException("Negative values are not allowed in power conversion table.");
            }

            for (int i = 1; i < tableIn.Count; i++) {
                if (powerSensorValuesAreMissing) {
                    PowerConvertPoint p = tableIn[i];
                    // When sensor values are missing, they are filled in proportional to percent.
                    // For example, 50% gives 2047.5. Row 0 keeps its sensor value of 0.
                    p.PowerSensor = tableIn[i].Percent / 100 * 4095;
                    tableIn[i] = p;
                }

                if (lastPercent >= tableIn[i].Percent ||
                     lastPower >= tableIn[i].Watts ||
                     lastPowerSensor >= tableIn[i].PowerSensor) {
                    throw new ArgumentException("Data in calibration table must increase with increasing % SetPoint.");
                }

                lastPercent = tableIn[i].Percent;
                lastPower = tableIn[i].Watts;
                lastPowerSensor = tableIn[i].PowerSensor;
            }
        }

        /**
         * Returns: array of { ushort currentForPercentPower; ushort percentPowerForCurrent; ushort percentPowerForPowerSensor}
         *      Length = 4096, uses 12 higher bits to get an accurate value for the amps to power conversion.
         * Also writes to a file the newly generated power correction table.
         */
        PowerCorrectionFactors[] GeneratePowerCorrectionTable(List<PowerConvertPoint> tableIn,
                                                           uint maxAmpsRaw, out byte LShiftAmpsToFullAmps, out byte RShiftAmpsToIndex)
        {

            // Since this class stores both amps->power table and power->amps table, the table values are shifted and stored
            // in 16 bits max.
            LShiftAmpsToFullAmps = 0;
            // Finds the smallest shift that makes maxAmpsRaw fit in 16 bits for
            // PercentPowerToAmps. For example, 70000 needs a shift of 1.
            while ((maxAmpsRaw >> LShiftAmpsToFullAmps) > 0xffff)
            { LShiftAmpsToFullAmps++; }
            RShiftAmpsToIndex = 0;
            // Finds the smallest shift that brings maxAmpsRaw down to 12 bits, the range of the
            // 4096-entry index. For example, 8190 gives a shift of 1 and maxAmpsIdx 4095.
            while ((maxAmpsRaw >> RShiftAmpsToIndex) > 0xfff)
            { RShiftAmpsToIndex++; }
            uint maxAmpsIdx = maxAmpsRaw >> RShiftAmpsToIndex;

            PowerCorrectionFactors[] resultTable = new PowerCorrectionFactors[4096];
            string exportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMEREN", "PowerCorrectionTable.csv");
            Stream exportCsv;
            try {
                // If the shared data folder cannot be written, the export goes to a throwaway
                // memory stream, so table generation still succeeds.
                exportCsv = new FileStream(exportPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            }catch(Exception ex) when (ex is UnauthorizedAccessException || ex is DirectoryNotFoundException) {
                exportCsv = new MemoryStream();
            }

            using (StreamWriter wr = new StreamWriter(exportCsv, System.Text.Encoding.GetEncoding("iso-8859-1")))
            {
                wr.WriteLine("%Power to Amps>>" + LShiftAmpsToFullAmps + ",Amps>>" + RShiftAmpsToIndex + " to %Power,PowerSensorRaw to %Power");

                for (int i = 0; i < 4096; i++)
                {
                    // (12 bit index corresponds to 0.049%)
                    double percentPower = ((i + (i / 4096.0)) / 4096) * 100;
                    double percentAmps = PercentPowerToPercentAmps(tableIn, percentPower);

                    // Conversion happens when index is multiplied by max amps, for every value of i
                    resultTable[i].PercentPowerToAmps = (ushort)(((uint)((percentAmps / 100) * maxAmpsRaw + 0.5)) >> LShiftAmpsToFullAmps);

                    // (Index / maxAmpsIdx) = % Amps -> PercentAmpsToPercentPower
                    double percentAmpsIdx = (double)i / maxAmpsIdx * 100;
                    // Indices above maxAmpsIdx are beyond the rated current and are pinned at 100%
                    // power.
                    if (percentAmpsIdx <= 100)
                    {
                        percentPower = PercentAmpsToPercentPower(tableIn, percentAmpsIdx);
                    }
                    else
                    {
                        percentPower = 100;
                    }
                    resultTable[i].AmpsToPercentPower = (ushort)(percentPower / 100 * 4096 + 0.5);

                    // Each index is treated directly as a raw 12-bit sensor reading.
                    percentPower = PowerSensorRawToPercentPower(tableIn, i);

                    resultTable[i].PowerSensorRawToPercentPower = (ushort)(percentPower / 100 * 4096 + 0.5);
                    wr.WriteLine(resultTable[i].PercentPowerToAmps + "," + resultTable[i].AmpsToPercentPower + "," + resultTable[i].PowerSensorRawToPercentPower);
                }
            }

            return resultTable;
        }

        /// <summary>
        /// All powerOut values are in WATTS.
        /// Returns the power output in watts given the percent amps. (between 0 and 100)
        /// </summary>
        /// <param name="tableIn">Assumed sorted ascending by percent.</param>
        double PercentAmpsToPower(List<PowerConvertPoint> tableIn, double percentAmps)
        {
            // Returns -1 when out of range. The interpolation after this expects rows sorted by
            // percent, with row 0 at 0%.
            if (percentAmps < 0 || percentAmps > 100)
            {
                return -1;
            }
            else if (percentAmps == 0)
            {
                return tableIn[0].Watts;
            }

            int index = 1;
            for (; index < tableIn.Count; index++)
            {
                if (percentAmps <= tableIn[index].Percent)
                    break;
            }
            double percentRange = tableIn[index].Percent - tableIn[index - 1].Percent;
            double powerRange = tableIn[index].Watts - tableIn[index - 1].Watts;
            double percentDelta = tableIn[index].Percent - percentAmps;

            // Linear interpolation between the two table rows that bracket percentAmps.
            return tableIn[index].Watts - ((percentDelta / percentRange) * powerRange);
        }

        /// <summary>
        /// Returns the percent watts given the percent amps. (percent between 0 and 100)
        /// </summary>
        double PercentAmpsToPercentPower(List<PowerConvertPoint> tableIn, double percentAmps)
        {
            if (percentAmps < 0 || percentAmps > 100)
            {
                return -1;
            }

            double wattsOut = PercentAmpsToPower(tableIn, percentAmps);
            double max = tableIn[tableIn.Count - 1].Watts;
            double min = tableIn[0].Watts;

            // Normalises to 0..100% of the span between the table's lowest and highest watts.
            return ((wattsOut - min) / (max - min) * 100);
        }

        /// <summary>
        /// Returns the percent amps given the percent power. (percent between 0 and 100)
        /// </summary>
        double PercentPowerToPercentAmps(List<PowerConvertPoint> tableIn, double percentPower)
        {
            if (percentPower < 0 || percentPower > 100)
            {
                return -1;
            }

            double max = tableIn[tableIn.Count - 1].Watts;
            double min = tableIn[0].Watts;

            // Percent power is measured across the table's watt span, not from 0 W.
            double wattsIn = (percentPower / 100 * (max - min)) + min;

            if (wattsIn <= tableIn[0].Watts)
            {
                return 0;
            }

            int i = 1;
            for (; i < tableIn.Count; i++)
            {
                if (wattsIn <= tableIn[i].Watts)
                    break;
            }
            double percentRange = tableIn[i].Percent - tableIn[i - 1].Percent;
            double wattRange = tableIn[i].Watts - tableIn[i - 1].Watts;
            double wattDelta = tableIn[i].Watts - wattsIn;

            return tableIn[i].Percent - ((wattDelta / wattRange) * percentRange);
        }


        double PowerSensorRawToPower(List<PowerConvertPoint> tableIn, double sensorRaw)
        {
            if (sensorRaw < 0 || sensorRaw > 4095)
            {
                return -1;
            }

            // Readings at or below the first row's sensor value return that row's watts, so the
            // index==0 branch after this is not reached once the table is prepared.
            if (sensorRaw <= tableIn[0].PowerSensor)
            {
                return tableIn[0].Watts;
            }

            int index = 0;
            for (; index < tableIn.Count; index++)
            {
                if (sensorRaw <= tableIn[index].PowerSensor)
                {
                    break;
                }
            }

            double slopeDenominator = 0, slopeNumerator = 0;
            if (index == 0)
            {
                slopeDenominator = tableIn[0].PowerSensor - 0;
                slopeNumerator = tableIn[0].Watts - 0;
            }
            else if (index >= tableIn.Count)
            {
                return tableIn[tableIn.Count - 1].Watts;
            }
            else
            {
                slopeDenominator = tableIn[index].PowerSensor - tableIn[index - 1].PowerSensor;
                slopeNumerator = tableIn[index].Watts - tableIn[index - 1].Watts;
            }

            // A zero sensor step would divide by zero, so row 0's watts are returned instead.
            if (slopeDenominator == 0) { return tableIn[0].Watts; }

            double sensorDelta = tableIn[index].PowerSensor - sensorRaw;

            return tableIn[index].Watts - ((sensorDelta / slopeDenominator) * slopeNumerator);
        }

        double PowerSensorRawToPercentPower(List<PowerConvertPoint> tableIn, double sensorRaw)
        {
            if (sensorRaw < 0 || sensorRaw > 4095)
            {
                return -1;
            }

            double wattsOut = PowerSensorRawToPower(tableIn, sensorRaw);

            double max = tableIn[tableIn.Count - 1].Watts;
            double min = tableIn[0].Watts;
            return (((wattsOut - min) / (max - min)) * 100);
        }
    }
}
