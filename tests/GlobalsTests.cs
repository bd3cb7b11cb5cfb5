using OpticalLaserControl;
using Xunit;

namespace Tests
{
    public class GlobalsTests
    {
        // ArduinoController reads major.minor as version >> 16 and the build from bits 15-8.
        [Theory]
        [InlineData(0x06000300u, "6.0.3", true)]
        [InlineData(0x070102FFu, "7.1.2", false)]
        public void ReadableFirmwareAndCompatibilityReadTheVersionWordAlike(uint version, string readable, bool compatible)
        {
            Assert.Equal(readable, Globals.GetReadableFirmware(version));
            Assert.Equal(compatible, Globals.CompatibleFirmware.Contains(version >> 16));
        }
    }
}
