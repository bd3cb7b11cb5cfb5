using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace OpticalLaserControl
{
    /// <summary>
    /// A controller found by the connect window: probes the device at Address (firmware version and
    /// serial number) and holds the user's choice of connecting it and its group.
    /// </summary>
    public class AvalibleLaserController : INotifyPropertyChanged
    {
        /// <summary>The group names offered to every row; index 0 is "None".</summary>
        public static ObservableCollection<string> Groups { get; set; }

        private int _groupIndex;
        private bool _checked;
        private ushort _serialNumber;

        public event PropertyChangedEventHandler PropertyChanged;

        public AvalibleLaserController(string address)
        {
            Address = address;
            Refresh();
        }

        public string Address { get; private set; }

        public bool Connected { get; private set; }

        public bool FirmwareCompatible { get; private set; }

        public int GroupIndex
        {
            get { return _groupIndex; }
            set { _groupIndex = value; OnPropertyChanged(); }
        }

        public bool Checked
        {
            get { return _checked; }
            set { _checked = value; OnPropertyChanged(); }
        }

        public ushort SerialNumber
        {
            get { return _serialNumber; }
            private set { _serialNumber = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Probes the device again and returns whether it answered.
        /// </summary>
        public bool CheckConnection()
        {
            Refresh();
            return Connected;
        }

        /// <summary>
        /// Connects, reads the firmware version and, as LaserController.Connect does, the serial
        /// number only when the firmware is compatible, then disconnects.
        /// </summary>
        public void Refresh()
        {
            // Runs on scan threads too; the controller only needs a window for its Dispatcher.
            var arduino = new ArduinoController(Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow));
            Connected = arduino.Connect(Address);
            if (Connected)
            {
                FirmwareCompatible = Globals.CompatibleFirmware.Contains(arduino.GetVersion() >> 16);
                if (FirmwareCompatible)
                {
                    SerialNumber = arduino.GetSerialNum();
                }
            }
            arduino.Disconnect();
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
