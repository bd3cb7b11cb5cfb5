/*
 * Three interlock modes, numbered 0 to 2 in declared order.
 */
namespace OpticalLaserControl
{
    public enum InterlockStatus
    {
        Hardware,
        Software,
        Off
    }
}
