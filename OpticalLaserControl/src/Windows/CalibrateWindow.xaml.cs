using System.Windows;

namespace OpticalLaserControl.Windows
{
    /// <summary>
    /// Interaction logic for CalibrateWindow.xaml
    /// </summary>
    public partial class CalibrateWindow : Window
    {
        /// <summary>
        /// Loads the XAML layout, whose grid holds no controls.
        /// </summary>
        public CalibrateWindow()
        {
            InitializeComponent();
        }
    }
}
