using System.Resources;
using System.Windows;
using System.Windows.Controls;


namespace OpticalLaserControl
{
    /// <summary>
    /// Message box presets.
    /// </summary>
    public enum MuiMessageBoxPreset
    {
        Acknowledge,
        Error,
        Confirmation
    }

    /// <summary>
    /// Message box images.
    /// </summary>
    public enum MuiMessageBoxImage
    {
        Error,
        Information,
        Question,
        Warning
    }

}
