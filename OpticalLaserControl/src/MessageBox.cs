/*
 * Wraps System.Windows.MessageBox so the program's dialogs choose their buttons and icons from
 * small enums. The preset overload always uses the fixed caption, and the other two overloads take
 * a title from the caller.
 */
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

    /// <summary>
    /// Program message boxes, shown with System.Windows.MessageBox.
    /// </summary>
    public static class MuiMessageBox
    {
        /// <summary>
        /// The title of every preset dialog; the overloads that take a title do not use it.
        /// </summary>
        private const string Caption = "Optical Laser Control";
        // Indexed by MuiMessageBoxImage.
        private static readonly MessageBoxImage[] Images = { MessageBoxImage.Error, MessageBoxImage.Information, MessageBoxImage.Question, MessageBoxImage.Warning };

        public static MessageBoxResult Show(string msg, MuiMessageBoxPreset preset)
        {
            // Confirmation shows Yes/No with a question icon and Error shows OK with an error
            // icon. Acknowledge and any other value fall to the default case, which shows OK with
            // an information icon.
            switch (preset)
            {
                case MuiMessageBoxPreset.Confirmation:
                    return MessageBox.Show(msg, Caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
                case MuiMessageBoxPreset.Error:
                    return MessageBox.Show(msg, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                default:
                    return MessageBox.Show(msg, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        public static void Show(string msg, string title)
        {
            MessageBox.Show(msg, title);
        }

        public static MessageBoxResult Show(string msg, string title, MessageBoxButton buttons, MuiMessageBoxImage image)
        {
            // Casts the image enum straight to an index into Images, so the array order must match
            // the enum order. For example, Warning is 3 and picks MessageBoxImage.Warning.
            return MessageBox.Show(msg, title, buttons, Images[(int)image]);
        }
    }
}
