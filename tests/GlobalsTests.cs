using OpticalLaserControl;
using Xunit;

namespace Tests
{
    public class GlobalsTests
    {
        // ArduinoController reads major.minor as version >> 16 and the build from the low 16 bits.
        [Theory]
        [InlineData(0x06000003u, "6.0.3", true)]
        [InlineData(0x07010102u, "7.1.258", false)]
        public void ReadableFirmwareAndCompatibilityReadTheVersionWordAlike(uint version, string readable, bool compatible)
        {
            Assert.Equal(readable, Globals.GetReadableFirmware(version));
            Assert.Equal(compatible, Globals.CompatibleFirmware.Contains(version >> 16));
        }
    }
}
