/*
 * Parses a laser configuration stream in CSV form into typed chip, global parameter, sensor, LDD
 * and power-table data, and checks each row against the others. Parse must run first. It splits
 * every line on commas, groups rows under the five known section headers, which must come in a
 * fixed order, and checks firmware-dependent minimum row counts set by the constructor. ReadChips
 * must come next, because it caches the chip list that ReadGlobals, ReadSensors and ReadLDDs check
 * indexes and chip types against. ReadSensors also caches sensor coefficients that ReadLDDs uses
 * to bound its error-sensor index, while ReadPowerTable needs only Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpticalLaserControl
{
    //Reads in the Laser Config File
    internal class DataReader
    {
        //Version of the firmware that's on the Laser (used to detect incompatibility)
        public uint FirmwareVersion { get; private set; }

        //Serial number of the connected laser (for logging purposes)
        //Used in logging
        public ushort SerialNumber { get; private set; }

        /// <summary>
        /// Marks one section of the parsed file. Start and End are 0-based indexes into Parse's
        /// line list for the first and last data row after the header, so the header row itself is
        /// never part of the section's data.
        /// </summary>
        private struct Section
        {
            public string Name;
            public int Start;
            public int End;

            public Section(string name, int start)
            {
                Name = name;
                Start = start;
                // End stays -1 until Parse meets the next header or the end of the stream. A
                // default Section has a null Name, which Parse uses to tell that no header has
                // been seen yet.
                End = -1;
            }
        }

        //Stores raw/uninterpreted values
        private Dictionary<string, List<string[]>> _sectionData = new Dictionary<string, List<string[]>>
        {
            {"ChipName", new List<string[]>()},
            {"Global Parameter", new List<string[]>()},
            {"SensorName", new List<string[]>() },
            {"LDDName", new List<string[]>()},
            {"% SetPoint", new List<string[]>() }
        };

        //Lazy implementation of raw values that might be missing depending on the firmware version
        private Dictionary<string, int> _minimumLengths = new Dictionary<string, int>
        {
            {"ChipName", 1},
            {"Global Parameter", 45 },
            {"LDDName", 1 }
        };

        /// <summary>
        /// Parse only moves through this list when it meets a header, so the headers in a file must
        /// form a prefix of it. A file that goes from Global Parameter straight to LDDName is
        /// rejected, because SensorName is expected.
        /// </summary>
        private List<string> SectionOrder= new List<string> {"ChipName", "Global Parameter",  "SensorName", "LDDName", "% SetPoint"
        };

        /// <summary>
        /// Picks the minimum Global Parameter row count from the upper 16 bits of firmwareVersion.
        /// Values of 1536 and above keep the default of 45, 1282 to 1535 need 42, and anything
        /// lower needs 38. For example, firmwareVersion 1300 &lt;&lt; 16 gives version 1300, so 42
        /// rows are required.
        /// </summary>
        public DataReader(uint firmwareVersion, ushort serialNumber=0)
        {
            FirmwareVersion = firmwareVersion;
            var version = firmwareVersion >> 16;

            if (version < 1536u)
            {
                if (version >= 1282u)
                {
                    _minimumLengths["Global Parameter"] = 42;
                }
                else
                {
                    _minimumLengths["Global Parameter"] = 38;
                }
            }
            // _chipValues is not set here, so it stays null until ReadChips completes, and the
            // other readers use that null as their ordering check.
            _sensorValues = new List<Sensor_CV>();
            SerialNumber = serialNumber;
        }

        //Structure to cache conversion coefficients for reading in power payload info
        List<Sensor_CV> _sensorValues;

        //Structure to hold chip info
        List<Chip_CV> _chipValues;

        //Converts a string into a boolean
        public static bool ConvertToBoolean(string str)
        {
            // Accepts the text forms Convert.ToBoolean understands, such as "True" or "false", and
            // otherwise the numbers 0 and 1. "2" throws FormatException from the fallback, while
            // non-numeric text such as "yes" or a number above 255 throws from Convert.ToByte
            // itself.
            try
            {
                return Convert.ToBoolean(str);
            }
            catch //If the conversion fails, it's an integer
            {
                byte val = Convert.ToByte(str);
                if (val == 0) return false;
                if (val == 1) return true;
                throw new FormatException("Could not convert string to boolean");
            }
        }

        //Checks for missing sections, bad striping of the lines, and invalid sections
        public void Parse(Stream f)
        {
            // lines holds every non-empty row of the file in order, including header rows and any
            // rows before the first header, and Section indexes point into it.
            List<string[]> lines = new List<string[]>();
            List<Section> parsed = new List<Section>();

            // Disposing the StreamReader at the end of this block also closes the caller's stream
            // f.
            using (StreamReader reader = new StreamReader(f, System.Text.Encoding.GetEncoding("Windows-1252")))
            {
                // counter is always one more than the index the current row will get in lines, so
                // when a header is read, counter is the index of the row right after it.
                int counter = 1;
                Section work = new Section();
                int nextSectionIdx = 0;
                while (!reader.EndOfStream)
                {
                    // RemoveEmptyEntries drops blank fields, so a line of only commas counts as
                    // empty. A row with a blank cell ends up with fewer columns and fails the
                    // column-count checks in the Read methods.
                    string[] line = reader.ReadLine().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); //Split the line

                    if (line.Length == 0) continue; //Ignore empty lines

                    if (_sectionData.ContainsKey(line[0])) //Check if we're on the first line of the section
                    {
                        if (work.Name != null) //Don't end the work if no section has begun
                        {
                            // The new header sits at index counter - 1, so the previous section's
                            // last data row is at counter - 2. A header followed straight by
                            // another header gives End = Start - 1, which is an empty section.
                            work.End = counter - 2;
                            parsed.Add(work);
                        }
                        // A header other than the next expected one throws here, so each section
                        // can appear at most once and only in SectionOrder order.
                        if (line[0] != SectionOrder[nextSectionIdx])
                        {
                            throw new FileFormatException("Invalid order of sections found! Section " + line[0] +
                                                     " out of order! Expecteed Section: " + SectionOrder[nextSectionIdx]);
                        }
                        ++nextSectionIdx;

                        work = new Section(line[0], counter);
                    }

                    lines.Add(line);  
                    ++counter;
                }
                // With no header found there is no section to end.
                if (work.Name != null)
                {
                    // After the last row, counter equals the row count plus one, so counter - 2 is
                    // the index of the final row. A header on the last line again yields an empty
                    // section.
                    work.End = counter - 2; //End the last section
                    parsed.Add(work);
                }
            }

            // Only sections whose header appeared are copied and length-checked, and an absent
            // section keeps its empty list. Rows are appended, so calling Parse twice on one
            // reader adds the second file's rows to the first's.
            foreach (Section s in parsed)
            {
                int idx = s.Start;
                while (idx <= s.End)
                {
                    var line = lines[idx++];

                    _sectionData[s.Name].Add(line);
                }
                
                // SensorName and % SetPoint have no minimum, so they may be empty.
                if (_minimumLengths.ContainsKey(s.Name))
                {
                    if (_sectionData[s.Name].Count < _minimumLengths[s.Name])
                    {
                        // For example, with firmware version 1300 a Global Parameter section of 40
                        // rows is logged here and then rejected, because 42 are required.
                        Logger.Log(LogType.Connection,
                                   string.Format("[{0}] Not enough line in section {1}! Requires {2}, found {3}",
                                                 SerialNumber, s.Name, _minimumLengths[s.Name],
                                                 _sectionData[s.Name].Count), true);
                        throw new FileFormatException(string.Format("[{0}] Not enough lines in section {1}! Requires {2}, found {3}",
                                                                 SerialNumber, s.Name, _minimumLengths[s.Name], 
                                                                 _sectionData[s.Name].Count));
                    }
                }
            }

            Logger.Log(LogType.Connection, string.Format("[{0}] Finished reading CSV file", SerialNumber));
        }

        //Read chips out of the config
        public List<Chip_CV> ReadChips()
        {
            // If Parse has not run, this list is empty, so an empty chip list is returned and
            // cached, and that still passes the later readers' null checks.
            var chips = _sectionData["ChipName"];

            int idx = 0;
            List<Chip_CV> ret = new List<Chip_CV>(); //Cache the output

            foreach (var chipInfo in chips)
            {
                // Columns are name, index, type, DOpin_SS and GPIO_ChipIdx. A non-numeric or
                // over-255 value in the last four throws from Convert.ToByte before any of the
                // checks below.
                if (chipInfo.Length != 5) //Check Column count
                {
                    throw new FileFormatException(string.Format("Invalid Chip line! Chip {0} does not have 5 elements in the line: {1}", idx, string.Join(",", chipInfo)));
                    
                }

                //Temporary storage of line data
                Chip_CV chip = new Chip_CV();

                //Get data into variables
                string name = chipInfo[0];
                var chipIdx = Convert.ToByte(chipInfo[1]);
                chip.Type = Convert.ToByte(chipInfo[2]);
                chip.DOpin_SS = Convert.ToByte(chipInfo[3]);
                chip.GPIO_ChipIdx = Convert.ToByte(chipInfo[4]);

                //Validate data
                if (chipIdx != idx) //Check that we're on the right line
                {
                    // Chip indexes must run 0, 1, 2 in row order, because sensors and LDDs look
                    // chips up by position in the cached list.
                    throw new ArgumentException(string.Format("Bad ChipIdx for chip {0}! Expected {1} found {2}", name, idx, chipIdx));
                }

                else if (!Enum.IsDefined(typeof(ChipType), (int)chip.Type)) //Check for valid chip identifier
                {
                    throw new ArgumentException(string.Format("Bad ChipType for chip {0}! {1} is not a valid chip type", name, chip.Type));
                }

                //Type is Valid
                ChipType chipType = (ChipType)chip.Type;
                // Arduino ADC chips and every type at or above GPIO_TYPES get 0xFF, and any other
                // type must name an earlier chip. Because a byte cannot be below 0, the first row
                // must be a type that takes the 0xFF branch.
                if (chipType == ChipType.ADCType_Arduino || chipType >= ChipType.GPIO_TYPES) //Set GPIO index for non-gpio chips
                {
                    chip.GPIO_ChipIdx = 0xFF;
                }
                else if (chip.GPIO_ChipIdx >= idx) //Check GPIO chip
                {
                    throw new ArgumentException(string.Format("Bad GPIO_ChipIdx for chip {0}! Expected less than {1}, found {2}", name, idx, chip.GPIO_ChipIdx));
                }



                // Only Arduino ADC and exactly GPIO_TYPES get 0xFF here. Other types keep the
                // file's pin, which is rejected above 54 unless the chip is GPIOType_I2C, so 54
                // passes and 55 throws.
                if (chipType == ChipType.ADCType_Arduino || chipType == ChipType.GPIO_TYPES) //Set Pin 0xFF for Arduino ADC and GPIO TYPES
                {
                    chip.DOpin_SS = 0xFF;
                }
                else if (chip.DOpin_SS > 54 && chipType != ChipType.GPIOType_I2C) //Check SPI Pin
                {
                    throw new ArgumentException(string.Format("Bad DOpin_SS for chip {0}! Expected less than 54, found {1}", name, chip.DOpin_SS));
                }

                Logger.Log(LogType.Connection, string.Format("[{0}] Chip {1} loaded sucessfully", SerialNumber, name));
                //Send to output
                ret.Add(chip);

                ++idx;
            }

            // _chipValues is only assigned once every row has passed, so a failed read leaves it
            // as it was before the call.
            _chipValues = ret; //Cache Chips for checking later

            return ret; //Return info
        }

        //Read in Global Parameters from the config file
        public GlobalParameterReader ReadGlobals()
        {
            if(_chipValues == null) //Enforce Ordering, can't read globals without chips
            {
                throw new FileFormatException("Sections read out of order! Chips must be read first");
            }

            // The raw Global Parameter rows and the firmware version go to GlobalParameterReader,
            // and Validate checks them against the cached chips. An exception from either
            // propagates before the success log.
            GlobalParameterReader globalReader = new GlobalParameterReader(FirmwareVersion, _sectionData["Global Parameter"]); //Read in including defaults
            globalReader.Validate(_chipValues);
            
            Logger.Log(LogType.Connection, string.Format("[{0}] Global Parameters read sucessfully", SerialNumber));
            return globalReader;
        }

        //Read sensors in from the config file
        public List<SensorValues> ReadSensors()
        {
            // Sensors refer to chips by index, so the cached chip list is needed for the bounds
            // and chip-type checks below.
            if (_chipValues == null) //Enforce Ordering
            {
                throw new FileFormatException("Sections read out of order!");
            }

            List<SensorValues> ret = new List<SensorValues>();

            var sensors = _sectionData["SensorName"];

            int idx = 0;
            foreach (var sensorInfo in sensors)
            {
                // Columns are name, index, type, ADC chip, ADC channel, error component level,
                // error type, threshold, high-limit flag, latching flag, show-in-GUI flag, units,
                // and the M and B of the raw-to-value line.
                if (sensorInfo.Length != 14) //Check column count
                {
                    throw new FileFormatException(string.Format("Invalid Sensor line! Chip {0} does not have 14 elements in the line", idx));
                }

                //Temporary structs
                SensorValues val = new SensorValues();

                Sensor_CV sensorCV = new Sensor_CV();

                //Cache strings
                val.Name = sensorInfo[0];
                val.Index = Convert.ToByte(sensorInfo[1]);
                sensorCV.Type = Convert.ToByte(sensorInfo[2]);

                sensorCV.SensorADC.ChipIdx = Convert.ToByte(sensorInfo[3]);
                sensorCV.SensorADC.Channel = Convert.ToByte(sensorInfo[4]);

                sensorCV.ErrorAction.CLevel = Convert.ToByte(sensorInfo[5]);
                sensorCV.ErrorAction.Idx = 0xFF; //Define the Idx on load
                sensorCV.ErrorAction.Err = Convert.ToByte(sensorInfo[6]);

                // Numbers are parsed with Globals.GlobalCulture, so the decimal separator follows
                // that culture rather than the machine's.
                sensorCV.Threshold = Convert.ToSingle(sensorInfo[7], Globals.GlobalCulture);

                sensorCV.IsHighLimit = ConvertToBoolean(sensorInfo[8]) ? (byte)1 : (byte)0;
                sensorCV.IsLatching = ConvertToBoolean(sensorInfo[9]) ? (byte)1 : (byte)0;

                val.ShowInGui = ConvertToBoolean(sensorInfo[10]);
                val.Units = sensorInfo[11];

                sensorCV.RawToValConvert.M = Convert.ToSingle(sensorInfo[12], Globals.GlobalCulture);
                sensorCV.RawToValConvert.B = Convert.ToSingle(sensorInfo[13], Globals.GlobalCulture);


                val.sensor_CV = sensorCV;
                // The coefficients are cached before validation, so a sensor that fails a later
                // check is still in _sensorValues, and each call appends again. ReadLDDs bounds
                // its ErrSensor index by this list's count.
                _sensorValues.Add(sensorCV); //Cache for check against LDDs and Powerknobs later


                // This bounds check comes first so that the _chipValues lookup in the PowerKnob
                // check further down stays in range.
                if (sensorCV.SensorADC.ChipIdx >= _chipValues.Count) //Check for valid Sensor ADC
                {
                    throw new ArgumentException(string.Format("ADC index for sensor {0} is out of bounds! Expected less than {1}, found {2}", val.Name, _chipValues.Count, sensorCV.SensorADC.ChipIdx));
                }
                else if (sensorCV.SensorADC.Channel > 53)
                {
                    throw new ArgumentException(string.Format("ADC channel for sensor {0} is our of bound! Expected less than 53, found{1}", val.Name, sensorCV.SensorADC.Channel));
                }

                if (!Enum.IsDefined(typeof(SensorType), (int)sensorCV.Type)) //Check for valid Sensor Type
                {
                    throw new ArgumentException("Invalid sensor type for sensor " + val.Name);
                }

                if (!Enum.IsDefined(typeof(ComponentType), (int)sensorCV.ErrorAction.CLevel)) //Check for valid Error When type
                {
                    throw new ArgumentException("Invalid component type for sensor " + val.Name);
                }

                if (!Enum.IsDefined(typeof(LaserError), (int)sensorCV.ErrorAction.Err)) //Check for valid Error type
                {
                    throw new ArgumentException("Invalid error type for sensor " + val.Name);
                }

                switch (sensorCV.Type)
                {
                    case (byte)SensorType.Thermistor:
                        // Thermistor thresholds skip the raw conversion and are bounded directly
                        // in the threshold's own units.
                        if (sensorCV.Threshold < -40.0f || sensorCV.Threshold > 130.0f) //Thermistors have specified range
                        {
                            throw new ArgumentException("Invalid Threshold for sensor " + val.Name + ": Thermistors threshhold must be between -40 and 130"); //Thermistor out of range
                        }
                        break;
                    default:
                        //+.5 forces rounding vs. truncation for arduino compatability
                        double rawThreshold = (sensorCV.Threshold - sensorCV.RawToValConvert.B) / sensorCV.RawToValConvert.M +.5;
                        // The raw ADC value is (Threshold - B) / M, rounded by adding 0.5, and
                        // must land in 0 to 4095. With M = 1 and B = 0, a threshold of 4095 gives
                        // 4095.5 and passes, 4096 gives 4096.5 and fails, and -1 gives -0.5 and
                        // fails.
                        if (rawThreshold < 0 || rawThreshold >= 4096) //Check that Threshold doesn't convert to a value that the ADC can't hit
                        {
                            throw new ArgumentException("Invalid Threshold for sensor " + val.Name + ": Converted value is out of range");
                        }
                        break;
                }

                if (sensorCV.Type == (byte)SensorType.PowerKnob && _chipValues[sensorCV.SensorADC.ChipIdx].Type == (byte)ChipType.ADCType_Arduino) //Powerknob must use SPI ADC
                {
                    throw new ArgumentException("Invalid Chip for Powerknob: Arduino ADC is disallowed");
                }

                // As with chips, sensor indexes must equal their row position, starting at 0.
                if (val.Index != idx)
                {
                    throw new ArgumentException("Bad index for sensor " + val.Name);
                }

                ret.Add(val);
                Logger.Log(LogType.Connection, string.Format("[{0}] Successfully read in sensor {1}", SerialNumber, val.Name));

                ++idx;
            }

            return ret;
        }

        //Read LDDs in from the config file
        public List<LDDValues> ReadLDDs()
        {
            if (_chipValues == null) //Enforce ordering
            {
                throw new Exception("Sections read out of order!");
            }

            List<LDDValues> ret = new List<LDDValues>();

            var LDDs = _sectionData["LDDName"];

            int idx = 0;
            // stage is the stage of the LDDs currently being read, and indexInStage counts rows
            // within it. Both change only when a row's stage is exactly one above the current one.
            int stage = 0;
            int indexInStage = 0;

            foreach (var lddInfo in LDDs)
            {
                if (lddInfo.Length != 16) //Check column count
                {
                    throw new FileFormatException(string.Format("Invalid LDD line! LDD {0} does not have 16 elements in the line", idx));
                }

                //Temporary structs
                LDDValues val = new LDDValues();
                LDD_CV lddCV = new LDD_CV();

                //Cache string values
                val.Name = lddInfo[0];
                val.Index = Convert.ToByte(lddInfo[1]);

                lddCV.DOPin_Enable.ChipIdx = Convert.ToByte(lddInfo[2]);
                lddCV.DOPin_Enable.Channel = Convert.ToByte(lddInfo[3]);

                lddCV.DIPin_PEnable = Convert.ToByte(lddInfo[4]);

                lddCV.DAC_Amps.ChipIdx = Convert.ToByte(lddInfo[5]);
                lddCV.DAC_Amps.Channel = Convert.ToByte(lddInfo[6]);

                lddCV.ADC_DACLoopback.ChipIdx = Convert.ToByte(lddInfo[7]);
                lddCV.ADC_DACLoopback.Channel = Convert.ToByte(lddInfo[8]);

                lddCV.Stage = Convert.ToByte(lddInfo[9]);

                lddCV.MaxAmps = Convert.ToSingle(lddInfo[10], Globals.GlobalCulture);
                lddCV.DefaultAmps = Convert.ToSingle(lddInfo[11], Globals.GlobalCulture);
                lddCV.LockAmps = ConvertToBoolean(lddInfo[12]) ? (byte)1 : (byte)0;

                lddCV.ErrSensor = Convert.ToByte(lddInfo[13]);

                lddCV.ConvertAmps.M = Convert.ToSingle(lddInfo[14], Globals.GlobalCulture);
                lddCV.ConvertAmps.B = Convert.ToSingle(lddInfo[15], Globals.GlobalCulture);

                val.LDD_CV = lddCV;


                // Advancing before validation lets a row move up by one stage. A jump of two does
                // not advance and then fails the stage check below. For stages 0, 0, 1, 1, 2 the
                // IndexInStage values are 0, 1, 0, 1, 0.
                if (lddCV.Stage == stage+1)
                {
                    stage++;
                    indexInStage = 0;
                }

                val.IndexInStage = indexInStage; //Save index relative to stage
                indexInStage++;

                // This check is needed because the advance above would otherwise accept a first
                // row of stage 1 as a step up from 0.
                if (idx == 0 && lddCV.Stage != 0) //checking most common case first
                {
                    throw new ArgumentException("Invalid Stage for LDD " + val.Name +": First stage must be stage 0");
                }
                else if (lddCV.Stage > 3)
                {
                    throw new ArgumentException("Invalid Stage for LDD " + val.Name + ": Stage may not be higher than 3");
                }
                else if (lddCV.Stage != stage)
                {
                    // Example: stages 0 then 2 leave stage at 0, so this throws "Expected 0 or 1,
                    // found 2". Together these checks keep stages non-decreasing, gap-free,
                    // starting at 0 and at most 3.
                    throw new ArgumentException(string.Format("Invalid Stage for LDD {0}: Expected {1} or {2}, found {3}", val.Name, stage, stage+1, lddCV.Stage));
                }

                // The checks stop at the first failure, and each ChipIdx is bounds-checked before
                // _chipValues is indexed with it. Chip types are compared by numeric value: the
                // enable pin needs GPIOType_DRDY_Low or above, the DAC needs DAC_TYPES up to but
                // not including GPIO_TYPES, and the loopback needs a type below DAC_TYPES.
                if (val.Index != idx)
                {
                    throw new ArgumentException("Invalid index for LDD " + val.Name);
                }
                else if (lddCV.DOPin_Enable.ChipIdx >= _chipValues.Count)
                {
                    throw new ArgumentException(string.Format("Enable Pin Chip Index for LDD {0} is out of bounds! Expected less than {1}", val.Name, _chipValues.Count));
                }
                else if (lddCV.DOPin_Enable.Channel > 54)
                {
                    throw new ArgumentException("Enable Pin channel for LDD " + val.Name + " is our of bound! Expected less than 54");
                }
                else if (_chipValues[lddCV.DOPin_Enable.ChipIdx].Type < (byte)ChipType.GPIOType_DRDY_Low)
                {
                    throw new ArgumentException("Invalid chip type for enable pin for LDD " + val.Name); //Validate Chip Type for Enable pin
                }
                else if (lddCV.DAC_Amps.ChipIdx >= _chipValues.Count)
                {
                    throw new ArgumentException(string.Format("DAC Amp Chip Index for LDD {0} is our of bound! Expected less than {1}", val.Name, _chipValues.Count));
                }
                else if(lddCV.DAC_Amps.Channel > 15)
                {
                    throw new ArgumentException("DAC Amp channel for LDD " + val.Name + " is our of bound! Expected 15 or less");
                }
                else if(_chipValues[lddCV.DAC_Amps.ChipIdx].Type < (byte)ChipType.DAC_TYPES)
                {
                    throw new ArgumentException("Invalid chip type for DAC Amp for LDD " + val.Name); //Verify chip type for DAC
                }
                else if(_chipValues[lddCV.DAC_Amps.ChipIdx].Type >= (byte)ChipType.GPIO_TYPES)
                {
                    throw new ArgumentException("Invalid chip type for DAC Amp for LDD " + val.Name); //Verify chip type for DAC (further)
                }
                else if (lddCV.ADC_DACLoopback.ChipIdx >= _chipValues.Count)
                {
                    throw new ArgumentException(string.Format("DAC loopback chip Index for LDD {0} is our of bound! Expected less than {1}", val.Name, _chipValues.Count));
                }
                else if (lddCV.ADC_DACLoopback.Channel > 15)
                {
                    throw new ArgumentException("DAC loopback channel for LDD " + val.Name + " is our of bound! Expected 15 or less");
                }
                else if(_chipValues[lddCV.ADC_DACLoopback.ChipIdx].Type >= (byte)ChipType.DAC_TYPES)
                {
                    throw new ArgumentException("Invalid chip type for DAC loopback for LDD " + val.Name); //Verify Chip type for ADC loopback
                }

                // 0xFF means no error sensor and skips the check. Any other index must fall within
                // the sensors cached by ReadSensors, so if ReadSensors has not run, any other
                // value throws.
                if (lddCV.ErrSensor != 0xFF && lddCV.ErrSensor >= _sensorValues.Count)
                {
                    throw new ArgumentException("Invalid sensor index for CurrentError sense on LDD " + val.Name);
                }

                // For example, MaxAmps 5 with DefaultAmps 6 fails, as does any negative value. The
                // MaxAmps raw value (MaxAmps - B) / M + 0.5 must stay below 4096: with M = 0.01
                // and B = 0, 40 gives 4000.5 and passes, while 41 gives 4100.5 and fails.
                if (lddCV.DefaultAmps > lddCV.MaxAmps || lddCV.DefaultAmps < 0 || lddCV.MaxAmps < 0)
                {
                    throw new ArgumentException("Invalid value for either DefaultAmps or MaxAmps for LDD " + val.Name); //Check amps values (which might be checked in GUI as well)
                }
                else if ((lddCV.MaxAmps - lddCV.ConvertAmps.B) / lddCV.ConvertAmps.M +.5 >= 4096)
                {
                    throw new ArgumentException("Invalid value(s) for " + val.Name + "! The MaxAmps value converts to a raw value that is greater than 4095 using the M and B parameters specified");
                }
               
                ret.Add(val);

                Logger.Log(LogType.Connection, string.Format("[{0}] Successfully read in LDD {1}", SerialNumber, val.Name));
                idx++;
            }

           
            return ret;
        }

        //Read a power percent <-> watt convertion table
        public List<PowerConvertPoint> ReadPowerTable()
        {
            // Unlike the other readers, this one needs only Parse, not the cached chips or
            // sensors.
            Logger.Log(LogType.Connection, string.Format("[{0}] Reading Power Table", SerialNumber));
            var powerItems = _sectionData["% SetPoint"];

            List<PowerConvertPoint> ret = new List<PowerConvertPoint>();

            if(powerItems.Count== 0)//If section is there but empty, just return the empty list to signal no power table
            {
                Logger.Log(LogType.Connection, string.Format("[{0}] No lines found!", SerialNumber));
                return ret;
            }
            else if (powerItems.Count < 2) //Power Table must contain at least 2 values
            {
                // A single row is the only count rejected outright here.
                throw new FileFormatException("Invalid Output Power Conversion Table! Table must be empty, or contain at least 2 values");
            }

            else if (powerItems.Where(x=>x.Count()==1).Count() == powerItems.Count) //Check if % Setpoint followed a header titled "% SetPoint" but nothing else
            {
                // If every row has just one column, the table counts as absent and an empty list
                // is returned. A mix of one-column and longer rows falls through, and the
                // one-column rows then fail the column check below.
                Logger.Log(LogType.Connection, string.Format("[{0}] Only Percentages found in Powertable", SerialNumber));
                return ret;
            }


            foreach (var powerLine in powerItems)
            {
                if (powerLine.Length != 2 && powerLine.Length != 3) //Power lines must have 2 values, 3rd is optional
                {
                    throw new FileFormatException("Invalid Output Power Conversion Table line! Power lines must have 2 or 3 values");
                }

                PowerConvertPoint powerPoint = new PowerConvertPoint();

                powerPoint.Percent = Convert.ToDouble(powerLine[0], Globals.GlobalCulture);
                powerPoint.Watts = Convert.ToDouble(powerLine[1], Globals.GlobalCulture);
                // Rows without a third value get a PowerSensor of 0.
                powerPoint.PowerSensor = powerLine.Length == 3 ? Convert.ToDouble(powerLine[2], Globals.GlobalCulture) : 0; //3rd value is optional

                ret.Add(powerPoint);
            }

            // Only the first and last rows are checked here, so the table must start at 0 and end
            // at 100 percent. For example, rows 0,0 then 50,12.5 then 100,30 pass, while a table
            // whose last row is 90 throws.
            if (ret[0].Percent != 0 || ret[ret.Count-1].Percent != 100) //Make sure the table spans enough percentages
            {
                throw new ArgumentException("Invalid Output Power Conversion Table! Must Contain points for 0% and 100%");
            }

            Logger.Log(LogType.Connection,
                       string.Format("Successfully read in power table with {0} entries", ret.Count));
            return ret;
        }
    }
}
