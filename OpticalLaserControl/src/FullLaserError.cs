namespace OpticalLaserControl
{
    /// <summary>
    /// A system error that contains information about an error's source
    /// </summary>
    public class FullLaserError
    {
        /// <summary>
        /// This table is indexed directly by the LaserError integer value, so entry order must
        /// match the enum exactly; a new error needs its text at the matching position, and a value
        /// past the last entry throws in GetErrorStr.
        /// </summary>
        private static readonly string[] LaserErrorStr =
        {
        "No CurrentError",                                  //0
        "The safety interlock is active.",                  //1
        "Unable to communicate with the controller.",       //2
        "The reverse power limit has been exceeded.",       //3
        "The temperature limit has been exceeded.",         //4
        "Insufficient optical input power.",                //5
        "The DAC circuit has failed.",                      //6
        "The laser diode has overheated.",                  //7
        "The optical input power dropped below required level.", //8
        "Unknown error",                                    //9
        "The controller is not properly initialized.",      //10
        "A bad argument was sent to the controller.",       //11
        "An unknown error has occurred.",                   //12
        "The previous amp stage needs to be enabled first.",//13
        "The Laser Enabled indicator circuit is malfunctioning.",   //14
        "The following amp stage needs to be disabled first.",      //15
        "Command not allowed in external control mode.",            //16
        "The stage on/off time delay has not yet elapsed.",         //17
        
        "A sensor has detected a condition outside the normal range.", //18
        "A sensor has detected an unexpected change.", //19
        "Optical output power dropped unexpectedly.",   //20
        "Could not adjust amps on an Amps-locked laser diode.", //21
        "Command is not supported for this system.",   // 22
        "A serious optical problem has been detected; continued operation of the laser is not allowed.", // 23
        "Attached device reported under input voltage threshold", //24
        "", //25
        "Attached device reported over current threshold", //26
        "Attached device reported over output voltage threshold", // 27
        "", //28
        "Attached device reported phase over current threshold", //29
        "Could not communicate with attached device", //30
        "The attached pyrometer has measured a value over the set maximum temperature", //31
        "This command not currently allowed; check all settings" //32
    };

        /// <summary>
        /// The error
        /// </summary>
        public LaserError Err;
        /// <summary>
        /// The LDD or sensor the error pertains to
        /// </summary>
        public ComponentType CType;
        /// <summary>
        /// The index of the LDD or sensor the error pertains to
        /// </summary>
        public int Idx;
        /// <summary>
        /// Gets or sets the higher level type of error (hardware vs software)
        /// </summary>
        public LaserErrorSource Source;

        /// <summary>
        /// Initializes a new instance of the <see cref="FullLaserError"/> class.
        /// </summary>
        /// <param name="src">The source of the error.</param>
        /// <param name="err">The main, lower level error.</param>
        public FullLaserError(LaserErrorSource src, LaserError err)
        {
            Source = src;
            Err = err;

            CType = ComponentType.Global;
            // 255 means the error is not tied to one component; GetComponentName reads it as a
            // whole-stage error.
            Idx = 255;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FullLaserError"/> class.
        /// </summary>
        /// <param name="src">The source of the error.</param>
        /// <param name="err">The main, lower level error.</param>
        /// <param name="cType">Type of the component the error is associated with.</param>
        /// <param name="idx">The index of the component the error is associated with.</param>
        public FullLaserError(LaserErrorSource src, LaserError err, ComponentType cType, int idx)
        {
            Source = src;
            Err = err;

            CType = cType;
            Idx = idx;
        }

        /// <summary>
        /// Checks for equality with another FullLaserError.
        /// </summary>
        /// <param name="err">The FullLaserError to check against.</param>
        public bool Equals(FullLaserError err)
        {
            // Comparing all four fields means the same error code from another component or source
            // is a different error.
            if (err == null)
                return false;

            else return Err == err.Err && CType == err.CType && Idx == err.Idx && Source == err.Source;
        }

        /// <summary>
        /// Copies the contents of this <see cref="FullLaserError"/>
        /// </summary>
        public FullLaserError Clone()
        {
            // A shallow copy is enough because every field is a value type.
            return (FullLaserError) MemberwiseClone();
        }

        /// <summary>
        /// Returns a human readable string of the provided error.
        /// </summary>
        public static string GetErrorStr(LaserError err)
        {
            return LaserErrorStr[(int) err];
        }

        /// <summary>
        /// Returns the name of the LDD or sensor the error is associated with, or "Global" if
        /// it did not result from a particular LDD/sensor.
        /// </summary>
        /// <remarks>Returns "Unknown" if the provided LaserController has been discarded entirely.</remarks>
        public string GetComponentName(LaserController LC)
        {
            // Global errors need no controller, so this is checked before the null test.
            if (CType == ComponentType.Global)
                return "Global";

            if (LC == null)
                return "Unknown";

            // Stage0 through Stage3 are treated as a contiguous enum range, so a new stage value
            // must sit inside it or its errors fall through to "Unknown".
            if (CType >= ComponentType.Stage0 && CType <= ComponentType.Stage3)
            {
                // Idx 255 marks an error that belongs to a whole stage, not one diode driver; it
                // is the same value the two-argument constructor assigns.
                if (Idx == 255)
                {
                    var final = LC.Data.GetFinalStage();
                    // The final stage's name is used only when its Index is also 255; otherwise
                    // the label is built from the enum's integer value, e.g. Stage2 gives "Stage
                    // 2".
                    return final.Index == Idx ? final.StageName : $"Stage {(int)CType}";
                }
                else
                {
                    // LDDs is one flat list across stages, so a per-stage Idx must be turned into
                    // a position in that list.
                    var lddPosition = 0;
                    if(CType >= ComponentType.Stage0)
                    {
                        // This assumes LDDs are ordered by stage. With two LDDs in stage 1, then
                        // stage 2, an error for Stage2 with Idx 1 counts 2 and adds 1, giving
                        // position 3.
                        foreach (var ldd in LC.Data.LDDs)
                        {
                            if(ldd.Stage == (int)CType)
                            {
                                lddPosition += Idx;
                                break;
                            }
                            // An LDD of an earlier stage is counted and skipped; if no LDD matches
                            // the stage, the count ends at the list length and the lookup below
                            // throws.
                            lddPosition++;
                        }
                    }
                    
                    return LC.Data.LDDs[lddPosition].LddName;
                }
            }

            else if (CType == ComponentType.Sensor)
                return LC.Data.Sensors[Idx].SensorName;

            else return "Unknown";
        }

        /// <summary>
        /// Returns a human readable string of the error.
        /// </summary>
        public string GetErrorStr(LaserController LC, bool showSerialNum = true)
        {
            var str = "";
            // With no controller, only the plain error text is returned, without a serial number
            // or component prefix.
            if (LC != null)
            {
                if (showSerialNum)
                    str = $"[{LC.Data.SerialNumber}]";
                
                // The result reads like "[serial]name: text", or "name: text" when the serial
                // number is hidden.
                str = $"{str}{GetComponentName(LC)}: ";
            }

            str += GetErrorStr(Err);
            return str;
        }
    }

    /// <summary>
    /// An event that contains a reference to a system error
    /// </summary>
    public class LaserErrorEventArgs : System.EventArgs
    {
        public FullLaserError Err;

        /// <summary>
        /// Initializes a new instance of the <see cref="LaserErrorEventArgs"/> class.
        /// </summary>
        public LaserErrorEventArgs(FullLaserError err)
        {
            Err = err;
        }
    }
}
