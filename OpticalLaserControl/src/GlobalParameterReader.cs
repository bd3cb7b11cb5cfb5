/*
 * Reads the global-parameter rows of the configuration CSV into a G_CV_6_0 plus a set of UI flags,
 * then checks them. The constructor parses at once, taking column 1 of consecutive rows in a fixed
 * order, so any inserted or missing row shifts every later value. The firmware version's upper 16
 * bits decide how many trailing rows are read. Validate is a separate, later step that relies on
 * flags and raw values set while reading. It also takes the chip list to check the power-monitor
 * DAC. GetInterruptType classifies pin numbers for both phases.
 */
using System;
using System.Collections.Generic;

namespace OpticalLaserControl
{
    class GlobalParameterReader
    {
        public G_CV_6_0 GlobalConfig;

        /// <summary>
        /// Holds column 1 of row 1, the first row read; row 0 is never read.
        /// </summary>
        public string finalStageName;
        /// <summary>
        /// Holds only the LDD index. DataWriter later replaces GlobalConfig.AuxAnalogOutput with
        /// the LDD whose index matches this value.
        /// </summary>
        public byte auxAnalogOutput;
        /// <summary>
        /// The raw value as read is kept for Validate, while GlobalConfig stores 1000000 divided by
        /// it.
        /// </summary>
        public float auxModMax = 0;
        public float auxModMin = 0;
        /// <summary>
        /// The value -1 only survives a failed read. ReadValues parses it as a byte, so it ends in
        /// the range 0 to 255.
        /// </summary>
        public int LCSensorIndex = -1;
        public bool ShowPowerLabel = false;
        public bool ExtCtrlModeLocked = false;
        public bool PilotLaserAvailable = false;
        public bool APCAvailable = false;
        public bool extCtrlModeAvailPartial = false;          //Indicates if the LaserEnable or ErrorReset pins are avalible - this does not indicate interrupt support. This is used for the "Validate" function
        /// <summary>
        /// Only the upper 16 bits are used, to choose which trailing rows exist.
        /// </summary>
        uint _firmwareVersion;

        /// <summary>
        /// Parsing runs inside the constructor, so any conversion failure surfaces from new as an
        /// ArgumentException.
        /// </summary>
        public GlobalParameterReader (uint firmwareVersion, List<string[]> lines) {
            _firmwareVersion = firmwareVersion;

            GlobalConfig = new G_CV_6_0();
            ReadValues(lines);
        }

        /// <summary>
        /// The only values are those produced by GetInterruptType. Validate and ReadValues compare
        /// them by equality, never by numeric order.
        /// </summary>
        private enum InterruptType : int
        {
            INT,    // Round Robin of 2,3 + Timer2. This is the preferred interrupt to use
            PCINT0,
            PCINT1,
            PCINT2,
            NONE
        };

        /// <summary>
        /// The pre-increment skips row 0 and starts at row 1. If a row is missing, the
        /// IndexOutOfRangeException is caught like a bad conversion, and the message reports the
        /// row index i that failed.
        /// </summary>
        public void ReadValues(List<string[]> lines) {
            int i = 0;
            try { 
                finalStageName = lines[++i][1];
                GlobalConfig.SerialNum = Convert.ToUInt16(lines[++i][1]);
                GlobalConfig.DIPin_Interlock = Convert.ToByte(lines[++i][1]);
                GlobalConfig.StageOnWaitTime = Convert.ToUInt16(lines[++i][1]);
                GlobalConfig.StageOffWaitTime = Convert.ToUInt16(lines[++i][1]);
                GlobalConfig.CommErrorDelay = Convert.ToUInt16(lines[++i][1]);
                GlobalConfig.DAC_BadRange = Convert.ToUInt16(lines[++i][1]);
                GlobalConfig.ADC_DeadBand = Convert.ToByte(lines[++i][1]);
                GlobalConfig.LD_LaseThreshold = Convert.ToByte(lines[++i][1]);
                GlobalConfig.PowerSensorDelay = Convert.ToUInt16(lines[++i][1]);
                GlobalConfig.DIPin_ReversePEnable = Convert.ToByte(lines[++i][1]);
                GlobalConfig.DIPin_Aux = Convert.ToByte(lines[++i][1]);
                // ConvertToBoolean's result is stored as the byte 1 or 0.
                GlobalConfig.ExternalModeDefault = (byte)(DataReader.ConvertToBoolean(lines[++i][1]) ? 1 : 0);
                GlobalConfig.LockExternalMode = (byte)(DataReader.ConvertToBoolean(lines[++i][1]) ? 1 : 0);
                ExtCtrlModeLocked = (GlobalConfig.LockExternalMode != 0);
                GlobalConfig.DOPin_PowerKnobSwitch = Convert.ToByte(lines[++i][1]);
                GlobalConfig.UsePowerKnobPassthru = (byte)(DataReader.ConvertToBoolean(lines[++i][1]) ? 1 : 0);
                GlobalConfig.DAC_PowerMonitor.ChipIdx = Convert.ToByte(lines[++i][1]);
                GlobalConfig.DAC_PowerMonitor.Channel = Convert.ToByte(lines[++i][1]);
                GlobalConfig.DIPin_LaserEnable = Convert.ToByte(lines[++i][1]);
                GlobalConfig.DOPin_Error = Convert.ToByte(lines[++i][1]);
                GlobalConfig.DIPin_ErrorReset = Convert.ToByte(lines[++i][1]);
                GlobalConfig.DIPin_LaserEnabled = Convert.ToByte(lines[++i][1]);
                // This must stay after both pins are read. It is true only when LaserEnable is 2,
                // 3 or 18–21 and ErrorReset is 14 or 15.
                extCtrlModeAvailPartial = GetInterruptType(GlobalConfig.DIPin_LaserEnable) == InterruptType.INT && GetInterruptType(GlobalConfig.DIPin_ErrorReset) == InterruptType.PCINT1;
                GlobalConfig.DOPin_ExtCtrlMode = Convert.ToByte(lines[++i][1]);
                GlobalConfig.DOPin_Ready = Convert.ToByte(lines[++i][1]);
                GlobalConfig.DIPin_PilotLaser = Convert.ToByte(lines[++i][1]);
                // Only pins 14 and 15 make the pilot laser available.
                PilotLaserAvailable = GetInterruptType(GlobalConfig.DIPin_PilotLaser) == InterruptType.PCINT1;
                GlobalConfig.DOPin_PilotLaser = Convert.ToByte(lines[++i][1]);

                GlobalConfig.DIPin_Gate = Convert.ToByte(lines[++i][1]);
                GlobalConfig.APC_Avail = (byte)(DataReader.ConvertToBoolean(lines[++i][1]) ? 1 : 0);
                APCAvailable = GlobalConfig.APC_Avail != 0;
                GlobalConfig.APC_Default = (byte)(DataReader.ConvertToBoolean(lines[++i][1]) ? 1 : 0);
                GlobalConfig.APC_Gain = Convert.ToUInt16(lines[++i][1]);

                // Parsing as a byte rejects negative values and values over 255, even though the
                // field is an int.
                LCSensorIndex = Convert.ToByte(lines[++i][1]);

                auxModMax = Convert.ToSingle(lines[++i][1], Globals.GlobalCulture);
                // Example: 500 gives 2000, and 0 or any negative value stores 0. The uint cast
                // truncates the fraction.
                GlobalConfig.AuxModulationMax = (uint)(auxModMax > 0 ? 1000000f / auxModMax : 0);
                auxModMin = Convert.ToSingle(lines[++i][1], Globals.GlobalCulture);
                // Values below 0.125, including 0, store 1. Example: 0.125 gives 8000000 and 10
                // gives 100000.
                GlobalConfig.AuxModulationMin = (uint)(auxModMin >= 0.125 ? 1000000f / auxModMin : 1);
                auxAnalogOutput = Convert.ToByte(lines[++i][1]);
                // The index 0xff marks that no aux analog output DAC is set, unless DataWriter
                // later substitutes a matching LDD.
                GlobalConfig.AuxAnalogOutput.DAC_Amps.ChipIdx = 0xff;
                GlobalConfig.LaserEnabledBlinkTime = Convert.ToUInt16(lines[++i][1]);
                GlobalConfig.LaserEnabledBlinkPeriod = Convert.ToUInt16(lines[++i][1]);
                ShowPowerLabel = DataReader.ConvertToBoolean(lines[++i][1]);

                // These are zeroed here because DataWriter computes MaxPower and both shifts
                // during upload from the power table and the LDD currents.
                GlobalConfig.MaxPower = 0;
                GlobalConfig.LShiftAmpsToFullAmps = 0;
                GlobalConfig.RShiftAmpsToIndex = 0;

                // The upper 16 bits hold the major and minor version, and this also sets how many trailing
                // rows are read: 7 from 0x600, 4 from 0x502, and none below that.
                uint majorMinor = _firmwareVersion >> 16;
                // Example: version 0x06010003 shifted right by 16 gives 0x601, which reads all
                // seven rows.
                if (majorMinor >= 0x600) {
                    GlobalConfig.MaxRatedPower = Convert.ToUInt16(lines[++i][1]);
                    GlobalConfig.PowerLock_A = Convert.ToSingle(lines[++i][1], Globals.GlobalCulture);
                    GlobalConfig.PowerLock_B = Convert.ToSingle(lines[++i][1], Globals.GlobalCulture);
                    GlobalConfig.PowerLock_C = Convert.ToSingle(lines[++i][1], Globals.GlobalCulture);
                    GlobalConfig.PyroLowRange = Convert.ToSingle(lines[++i][1], Globals.GlobalCulture);
                    GlobalConfig.PyroHighRange = Convert.ToSingle(lines[++i][1], Globals.GlobalCulture);
                    GlobalConfig.PyroReadTime = Convert.ToUInt16(lines[++i][1]);
                }
                else if (majorMinor >= 0x502) {
                    GlobalConfig.MaxRatedPower = Convert.ToUInt16(lines[++i][1]);
                    GlobalConfig.PowerLock_A = Convert.ToSingle(lines[++i][1], Globals.GlobalCulture);
                    GlobalConfig.PowerLock_B = Convert.ToSingle(lines[++i][1], Globals.GlobalCulture);
                    GlobalConfig.PowerLock_C = Convert.ToSingle(lines[++i][1], Globals.GlobalCulture);
                    // The pyro fields have no rows before 0x600, so they are zeroed rather than
                    // left from an earlier read.
                    GlobalConfig.PyroLowRange = 0;
                    GlobalConfig.PyroHighRange = 0;
                    GlobalConfig.PyroReadTime = 0;
                }
                else {
                    // No trailing rows are read here, so the row count ends at the aux and blink
                    // settings.
                    GlobalConfig.MaxRatedPower = 0;
                    GlobalConfig.PowerLock_A = 0;
                    GlobalConfig.PowerLock_B = 0;
                    GlobalConfig.PowerLock_C = 0;
                    GlobalConfig.PyroLowRange = 0;
                    GlobalConfig.PyroHighRange = 0;
                    GlobalConfig.PyroReadTime = 0;
                }
            }
            catch (Exception e) {
                // Indicate to the user that the process failed.
                throw new ArgumentException(String.Format("Conversion failed! Global parameter {0} failed to convert to proper type: {1}", i, e.Message));
            }
        }

        /// <summary>
        /// Throws ArgumentException at the first failing check and changes nothing. It must run
        /// after ReadValues, because it reads the flags and raw aux values that ReadValues sets.
        /// </summary>
        public void Validate(List<Chip_CV> chipValues) {
            // The interlock pin must be 2, 3 or 18–21. Unlike the other pins, 0xff is not
            // accepted.
            if(GetInterruptType(GlobalConfig.DIPin_Interlock) != InterruptType.INT) {
                throw new ArgumentException(String.Format("Invalid pin for Interlock: {0}", GlobalConfig.DIPin_Interlock));
            }

            if(GlobalConfig.DAC_BadRange > 2047) {
                throw new ArgumentException(String.Format("Invalid value for DAC BadRange: {0}", GlobalConfig.DAC_BadRange));
            }

            // Pins that are not connected are 255
            if (GlobalConfig.DIPin_ReversePEnable > 54 && GlobalConfig.DIPin_ReversePEnable != 255){
                throw new ArgumentException(String.Format("Invalid value for DIPin_ReversePEnable: {0}", GlobalConfig.DIPin_ReversePEnable));
            }

            // A non-zero default for external mode needs the LaserEnable and ErrorReset pin
            // pairing checked in ReadValues.
            if (GlobalConfig.ExternalModeDefault > 0 && !extCtrlModeAvailPartial)
            {
                throw new ArgumentException("Invalid Value of External Control Default: Cannot enable external control with the current pin setup");
            }

            // When passthru is on, the switch pin must be 54 or lower, so the no-pin value 255 is
            // rejected here.
            if (GlobalConfig.UsePowerKnobPassthru > 0 && GlobalConfig.DOPin_PowerKnobSwitch > 54) {
                throw new ArgumentException(String.Format("Invalid value for either UsePowerKnobPassthru or DOPin_PowerKnobSwitch"));
            }

            // This bound check must come before the indexing below. Those lines index chipValues
            // and are safe only because an out-of-range index other than 0xff is rejected here
            // first.
            if(GlobalConfig.DAC_PowerMonitor.ChipIdx >= chipValues.Count && GlobalConfig.DAC_PowerMonitor.ChipIdx != 0xff) {
                throw new ArgumentException(String.Format("Invalid value for DAC_PowerMonitor ChipIndex"));
            }

            if (GlobalConfig.DAC_PowerMonitor.Channel > 15 && GlobalConfig.DAC_PowerMonitor.ChipIdx != 0xff) {
                throw new ArgumentException(String.Format("Invalid value for DAC_PowerMonitor Channel"));
            }

            // Together with the next check, this keeps the chip type in the range from DAC_TYPES
            // up to, but not including, GPIO_TYPES.
            if(GlobalConfig.DAC_PowerMonitor.ChipIdx != 0xff && chipValues[GlobalConfig.DAC_PowerMonitor.ChipIdx].Type < (byte)ChipType.DAC_TYPES) {
                throw new ArgumentException(String.Format("Invalid value for DAC_PowerMonitor ChipIndex"));
            }

            if(GlobalConfig.DAC_PowerMonitor.ChipIdx != 0xff && chipValues[GlobalConfig.DAC_PowerMonitor.ChipIdx].Type >= (byte)ChipType.GPIO_TYPES) {
                throw new ArgumentException(String.Format("Invalid value for DAC_PowerMonitor ChipIndex"));
            }

            // Validate the External control pins (available and working)

            if (!extCtrlModeAvailPartial)
            {
                // Without the pin pairing, both pins must be 0xff, the no-pin value.
                if (GlobalConfig.DIPin_ErrorReset != 0xFF || GlobalConfig.DIPin_LaserEnable != 0xff)
                {
                    throw new ArgumentException("Invalid value for LaserEnable or ErrorReset pins, given external control is not avalible"); ;
                }

            }
                                // 0xff is the pin number used to specifiy no pin
            // This means that the "Error Reset Pin" found in the CSV is disabled and is no an actual pin on the board
            
                                //               It is okay for Pilot Laser and Gate to be unavailible - regardless of how the CSV is set
            if(!PilotLaserAvailable && GlobalConfig.DIPin_PilotLaser != 0xff)
            {
                // Any pin other than 14 or 15 must be 0xff.
                throw new ArgumentException("Invalid Value for PilotLaser pin, given pilot laser is not enabled");
            }

            // The gate pin must be 2, 3 or 18–21, or 0xff.
            if (GetInterruptType(GlobalConfig.DIPin_Gate) != InterruptType.INT && GlobalConfig.DIPin_Gate != 0xff)
            {
                throw new ArgumentException("Invalid value for gate pin");
            }

            // Validate AuxMod values

            if (auxModMax != 0)                    // Because both values are stored as flaot, a simple equal comparision is okay
            {
                // Aux bounds are checked only when a max is set. Max may not exceed 1000000 and
                // min may not exceed max, so a min of 0 passes.
                if (auxModMax > 1000000 || (auxModMin > auxModMax))
                {
                    throw new ArgumentException("Invalid value for auxMod boundaries");
                }
            }
        }

        /// <summary>
        /// Pins are tested in order against ranges that do not overlap. Example: 14 gives PCINT1,
        /// 52 gives PCINT0, and 255 falls through to NONE.
        /// </summary>
        InterruptType GetInterruptType(int pin) {    // Currently the arduino needs info for "Int, PCINT1, or None". But this classification can be added more easily later.
            if (pin == 2 || pin == 3 || (pin >= 18 && pin <= 21))         // WARNING: Magic Numbers
                return InterruptType.INT;
            else if (pin == 14 || pin == 15)
                return InterruptType.PCINT1;
            else if (pin >= 62 && pin <= 69)
                return InterruptType.PCINT2;
            else if ((pin >= 10 && pin <= 13) || (pin >= 50 && pin <= 53))
                return InterruptType.PCINT0;
            else
                return InterruptType.NONE;
        }
    }
}
