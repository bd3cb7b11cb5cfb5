using System;
using System.IO;
using System.Windows;

namespace OpticalLaserControl
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Settings.xml, temp.csv and the downloaded Config_NNNNN.csv live in this folder.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMEREN"));
            base.OnStartup(e);
        }
    }
}
