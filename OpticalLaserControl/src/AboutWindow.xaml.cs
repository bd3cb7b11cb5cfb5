using System.Reflection;
using System.Windows;

namespace OpticalLaserControl
{
    /// <summary>
    /// Shows the program name and version.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            var name = Assembly.GetExecutingAssembly().GetName();
            AboutText.Text = name.Name + " " + name.Version;
        }
    }
}
