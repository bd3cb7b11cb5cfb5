using System;
using System.Windows;

namespace OpticalLaserControl
{
    /// <summary>
    /// Modeless log viewer; it reloads the log file each time it is activated.
    /// </summary>
    public partial class DisplayLogWindow : Window
    {
        public DisplayLogWindow()
        {
            InitializeComponent();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            LogText.Text = Logger.ReadLog();
            LogText.ScrollToEnd();
        }
    }
}
