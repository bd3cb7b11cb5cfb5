using System.Collections.Generic;

namespace OpticalLaserControl
{
    /// <summary>
    /// Orders power table rows by ascending Percent.
    /// </summary>
    internal class PowerConvertPointComparison : IComparer<PowerConvertPoint>
    {
        public int Compare(PowerConvertPoint x, PowerConvertPoint y)
        {
            return x.Percent.CompareTo(y.Percent);
        }
    }
}
