/*
 * Laser error codes, with OK equal to zero meaning success. The values are set explicitly and are
 * not consecutive: 25 and 28 are skipped. Because of the gaps, a code has to be matched by its
 * value or name, never by its position in the list.
 */
namespace OpticalLaserControl
{
    public enum LaserError
    {
        OK = 0,             // Success/OK.
        Interlock = 1,
        NoComm = 2,         // No communication with arduino
        NoReverseHwEnable = 3,
        AuxOverTemp = 4,
        InputSignal = 5,
        BadDACOutput = 6,
        OverTemp = 7,
        NoHwEnable = 8,
        OverCurrentLimit = 9,
        NeedInit = 10,
        BadArg = 11,
        Other = 12,
        PreviousStageOff = 13,
        BadLaserEnabled = 14,
        LaterStageOn = 15,
        BadCmdExtCtrl = 16,
        StageOnOffDelay = 17,
        SensorGenThresh = 18,
        SensorDeriv = 19,
        MainPowerDeriv = 20,
        AmpsLocked = 21,
        NotAvail = 22,
        ScatterDetected = 23,
        DeviceInputThresh = 24,
        DeviceOverCurrent = 26,
        DeviceOverVoltage = 27,
        DevicePhaseCurrent = 29,
        DeviceNoComm = 30,
        PyroOverTemp = 31,
        NotAllowed = 32,
    }
}
