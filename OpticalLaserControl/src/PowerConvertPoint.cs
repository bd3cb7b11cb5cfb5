/*
 * One power table point: the percent, watts and power sensor value as doubles.
 */
using OxyPlot;
using OxyPlot.Wpf;

namespace OpticalLaserControl
{
    internal struct PowerConvertPoint
    {
        public double Percent;
        public double Watts;
        public double PowerSensor;
    }

}
