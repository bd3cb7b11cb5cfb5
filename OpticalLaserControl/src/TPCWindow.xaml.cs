using System;
using System.Windows;
using System.Windows.Controls;

namespace OpticalLaserControl
{
    /// <summary>
    /// Shows the pyrometer reading and edits the laser's TPC fields. Each Set button sends the
    /// value its row holds in TPCState.
    /// </summary>
    public partial class TPCWindow : Window
    {
        private readonly LaserController _laser;

        public TPCWindow(LaserController laser)
        {
            _laser = laser;
            DataContext = laser;
            InitializeComponent();
        }

        public void DoUpdate(float pyro)
        {
            PyroText.Text = pyro.ToString("0.0") + " " + _laser.Data.PyrometerSensor.Units;
        }

        private void Set_Click(object sender, RoutedEventArgs e)
        {
            var field = (TPCField)((Button)sender).Tag;
            var value = (ushort)typeof(GTPCState).GetProperty(field.ToString()).GetValue(_laser.TPCState);
            Send(() => _laser.Arduino.SetTPCField(field, value));
        }

        private void Shutter_Click(object sender, RoutedEventArgs e)
        {
            Send(_laser.Arduino.TPCShutter);
        }

        /// <summary>
        /// A failure or timeout reaches the main window's alert through the laser's error event,
        /// as for the laser's own commands.
        /// </summary>
        private void Send(Func<LaserError> command)
        {
            LaserError err;
            try
            {
                err = command();
            }
            catch (TimeoutException)
            {
                err = LaserError.NoComm;
            }

            if (err != LaserError.OK)
            {
                _laser.OnComponentError(_laser, new LaserErrorEventArgs(new FullLaserError(LaserErrorSource.ArduinoCmd, err)));
            }
        }
    }
}
