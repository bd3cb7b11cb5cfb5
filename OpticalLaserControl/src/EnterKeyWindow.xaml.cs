/*
 * Dialog that stores the first key pressed in Key and then closes.
 */
using System.Windows;
using System.Windows.Input;

namespace OpticalLaserControl
{
    /// <summary>
    /// Records the next key pressed.
    /// </summary>
    public partial class EnterKeyWindow : Window
    {
        public Key Key { get; private set; }

        public EnterKeyWindow()
        {
            InitializeComponent();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            Key = e.Key;
            // Setting DialogResult closes a window opened with ShowDialog, so later key presses
            // are not seen.
            DialogResult = true;
        }
    }
}
