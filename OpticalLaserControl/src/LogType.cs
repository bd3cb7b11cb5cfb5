/*
 * Four log categories, numbered 0 to 3 in declared order.
 */
namespace OpticalLaserControl
{
    public enum LogType
    {
        Connection,
        Laser,
        User,
        Firmware
    }
}
