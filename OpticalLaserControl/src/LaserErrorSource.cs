/*
 * Three error report sources, numbered 0 to 2 in declared order.
 */
namespace OpticalLaserControl
{
    public enum LaserErrorSource
    {
        ArduinoCmd,
        ArduinoUnsolicited,
        UpdateTimer
    }
}
