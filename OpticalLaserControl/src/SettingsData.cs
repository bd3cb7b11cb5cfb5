/*
 * The property initializers hold the default settings, and Defaults builds a new instance on every
 * call, so a caller can change it without touching a shared copy.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace OpticalLaserControl
{
    /// <summary>
    /// User settings, stored as Settings.xml by XmlSerializer.
    /// </summary>
    public class SettingsData
    {
        public static SettingsData Defaults => new SettingsData();

        public bool EStopActive { get; set; } = true;
        public Key EStopKey { get; set; } = Key.Escape;
        public bool EnableLDDPanelResize { get; set; }
        public bool ScanSerial { get; set; } = true;
        public bool ScanEthernet { get; set; } = true;
        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<string> BlacklistedIds { get; set; } = new List<string>();
    }
}
