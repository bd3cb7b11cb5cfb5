using System.Collections.Generic;
using System.Globalization;

namespace OpticalLaserControl
{
    public static class Globals
    {
        public static CultureInfo GlobalCulture => CommandMessenger.Globals.GlobalCulture;

        /// <summary>
        /// Major.minor words (the version's top 16 bits) this program can drive.
        /// </summary>
        public static readonly HashSet<uint> CompatibleFirmware = new HashSet<uint> { 0x0500, 0x0501, 0x0502, 0x0600 };

        /// <summary>
        /// The version is 0xMMMmBBBB: major in bits 31-24, minor in 23-16 and the build in the
        /// low 16 bits, so 0x06000003 reads "6.0.3".
        /// </summary>
        public static string GetReadableFirmware(uint version)
        {
            return $"{version >> 24}.{(version >> 16) & 0xFF}.{version & 0xFFFF}";
        }
    }
}
