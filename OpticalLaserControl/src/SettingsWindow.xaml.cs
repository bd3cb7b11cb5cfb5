/*
 * A dialog that binds to a copy of the given settings, so edits leave the caller's object
 * unchanged until the caller fetches the copy with GetSettings after OK.
 */
using System.Collections.Generic;
using System.Windows;

namespace OpticalLaserControl
{
    /// <summary>
    /// Edits a copy of the settings; GetSettings returns it.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly SettingsData _settings;

        public SettingsWindow(SettingsData settings)
        {
            // Each property is copied by hand, and BlacklistedIds gets a new list. A property
            // added to SettingsData must also be added here, or the dialog will reset it to its
            // default.
            _settings = new SettingsData
            {
                EStopActive = settings.EStopActive,
                EStopKey = settings.EStopKey,
                EnableLDDPanelResize = settings.EnableLDDPanelResize,
                ScanSerial = settings.ScanSerial,
                ScanEthernet = settings.ScanEthernet,
                BlacklistedIds = new List<string>(settings.BlacklistedIds)
            };
            InitializeComponent();
            DataContext = _settings;
        }

        public SettingsData GetSettings()
        {
            return _settings;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
