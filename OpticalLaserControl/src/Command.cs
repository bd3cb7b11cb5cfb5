/// <summary>
/// Numbers are the wire identifiers shared with the firmware. Members without an explicit value
/// take the previous value plus one, so inserting or reordering a member shifts every implicit
/// value after it.
/// </summary>
public enum Command
{
    /// <summary>
    /// Version through iLaserError take 0 to 6 implicitly. The explicit values below resume at 7,
    /// so adding a member in this first group would collide with oLDDEnable.
    /// </summary>
    Version = 0,
    xGetSerialNum,
    iError,     // Sends back iError with 0 for success, otherwise non-0 LaserError.
    iInfo,      // Returns iInfo with next field being either the stage number that is running,
    // or -1 if no stage is running.

    // This acts like a standard xAck response to commands that return values.
    // Returns xAck with no other fields
    xAck,
    iAck,   // Returns iAck with no other fields


    iLaserError,   // Returns iLaserError with LaserError as next field, or 0 for no error


    /// <summary>
    /// Explicit values from here on are not in numeric order. Check for duplicates when adding one,
    /// because the compiler accepts two members with the same value.
    /// </summary>
    oSetInterlock = 9,  // Sets interlock to off/software/hardware
    oSetExtMode = 10,   // Sets the external control mode  

    oLDDSetAmps = 8,
    oStageSetAmps = 11, // Takes stage index, amps 

    oStageSetPowerPercent = 18,  // Takes stage index, power percent of stage max 
    oLDDEnable = 7,

    oStageEnable = 12,

    oPilotEnable = 13,
    xGetGlobalState = 14,

    xGetLDDState = 15,
    xGetSensorState = 16,

    xGetStageState = 17, // Takes stage index as argument
    oRestartMcu = 19,    // Restart microcontroller


    xGetConfigID = 20,
    Error = 21,         // Debug text from the firmware, read by OnError
    oConfigMode = 22,


    /// <summary>
    /// Continues after oConfigMode, so this is 23 and the list runs up to oStartFirmUpdate
    /// at 36. It must stay below FirstBinCmd.
    /// </summary>
    oQueueStageEnable,
    oSensorClearError,
    xGetSystemOnTime,
    oClearLDDOnTime,
    oAPCEnable,
    oSetAuxAnalogOut,
    oSetAuxPwmOut,
    oAddSystemOnTime,
    oSetPowerLock,
    oSetTPCField,
    xGetTPCField,
    oSetTPCEnable,
    oTPCShutter,
    oStartFirmUpdate,   // Starts a network firmware update; takes the ushort port


    /// <summary>
    /// Commands at or above this value carry packed binary payloads. This member shares the value
    /// 128 with oConfigGlobal.
    /// </summary>
    FirstBinCmd = 128,

    oConfigGlobal = 128,            // Takes the argument list as specified in the GlobalConfig_CV struct
                                    // Returns iError

    oConfigChip = 134,              // Update single chip at idx
                                    // Takes struct described in Chip_CV
                                    // Returns iError

    oConfigLDD = 129,               // Update LDD struct at specified idx. Returns iError
    oConfigSensor = 130,            // Same as above.
    xGetGlobalStateBinary = 131,    // Takes no arguments, 
                                    // returns argument list as specfiied in GState_CV struct
    xGetLDDStateBinary = 132,       // Takes LDD index, returns argument list of LDD_CV struct
    xGetSensorStateBinary = 133,    // Takes Sensor index, returns arg list of sensor CV struct
    xGetStageStateBinary = 135,     // Takes stage index, returns stage state struct in binary format.
    oConfigCsvFileBinary = 136,     // Takes a variable length csv file
    oConfigPowerTableBinary = 137,  // Takes a power conversion/calibration table
    /// <summary>
    /// A 60-character block per request means, for example, that a 150-character file takes three
    /// requests (60 + 60 + 30).
    /// </summary>
    xReadCsvFileBinary = 138,       // Read back using blocks of 60 chars, each returned in response to this command.
    /// <summary>
    /// Each table entry is three ushorts, 6 bytes. For example, 50.0 percent is sent as 500.
    /// </summary>
    xReadPowerTableBinary = 139,    // Same as reading csv, except format is { ushort percentX10, ushort watts_x1000, ushort mVolts_x1000 };
    xReadErrorLogBinary = 140,      // Read error log, binary response


}
