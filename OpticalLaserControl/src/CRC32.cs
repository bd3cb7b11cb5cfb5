using System.Text;

namespace OpticalLaserControl
{
    /// <summary>
    /// Standard CRC-32 (reflected polynomial 0xEDB88320), as used for the configuration ID.
    /// </summary>
    public static class CRC32
    {
        /// <summary>
        /// Checksums the UTF-8 bytes of the text. For example, "123456789" gives 0xCBF43926.
        /// </summary>
        public static uint Compute(string text)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
