/*
 * Keeps the grid's collection of standalone laser and group controllers and drives connecting,
 * disconnecting, a details sidebar for one laser, the emergency-stop key, error pop-ups and
 * settings persistence. Settings are read from XML before the XAML is built, and written back when
 * the window closes or when an unhandled dispatcher exception ends the process. Connecting shows a
 * modal dialog and turns its address lists into group and laser controllers, each of which reports
 * errors to OnLaserErrored. That handler batches messages through a one-second timer so they
 * appear in one box. The window is its own data context and raises PropertyChanged by hand
 * whenever settings are changed in place.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Runtime.CompilerServices;

namespace OpticalLaserControl
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged{
        /// <summary>
        /// Address lists returned by the connect dialog. The first inner list holds standalone
        /// lasers and each later list is one group. They are handed back to the dialog on the next
        /// connect and cleared on disconnect.
        /// </summary>
        List<List<string>> connectedAddresses = new List<List<string>>();
        /// <summary>
        /// Static, so the same collection is seen by every user of the class. It holds both
        /// LaserController and GroupController items, and is created in the constructor and bound
        /// to the grid there.
        /// </summary>
        public static ObservableCollection<ControllerBase> ConnectedLasers { get; set; }
        /// <summary>
        /// Runs for one second after the first error of a batch. Errors that arrive while it is
        /// enabled are appended to _errorMessage, and the tick shows all of them together.
        /// </summary>
        public DispatcherTimer MessageTimer;

        /// <summary>
        /// 500 ms lockout started after the stop key sets the interlocks, so auto-repeat key-downs
        /// do nothing until it ticks.
        /// </summary>
        private DispatcherTimer keyDownTimer = new DispatcherTimer();
        /// <summary>
        /// Non-null only while the key-change dialog is open. Window_KeyDown then leaves the stop
        /// key unhandled so the dialog can receive it.
        /// </summary>
        private EnterKeyWindow stopKeyWindow;
        public string _errorMessage;
        private bool _keyDownLock;

        private DisplayLogWindow _displayLogWindow;
        /// <summary>
        /// Network interface last chosen in the connect dialog, updated through its
        /// InterfaceChanged event and passed back in on the next connect.
        /// </summary>
        private IPAddress lastInterface;

        /// <summary>
        /// Starts as the defaults and is replaced by ReadSettings in the constructor.
        /// </summary>
        private SettingsData _settings = SettingsData.Defaults;
        public SettingsData Settings {
            get { return _settings; }
            set {
                _settings = value;
                OnPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// ORs LaserEnabled over the top-level items only, so a group counts through its own flag.
        /// An empty collection gives false.
        /// </summary>
        private bool AnyLasersEnabled {
            get {
                var anyEnabled = false;
                foreach(ControllerBase con in ConnectedLasers) {
                    anyEnabled |= con.LaserEnabled;
                }

                return anyEnabled;
            }
        }

        #region Details Sidebar

        private bool _detailsVisible;
        public bool DetailsVisible {
            get { return _detailsVisible; }
            set {
                _detailsVisible = value;
                OnPropertyChanged("DetailsVisible");
            }
        }
        /// <summary>
        /// Holds the Uid of the detail button whose laser is in the sidebar; -1 means none. Unlike
        /// the other sidebar properties it raises no change notification.
        /// </summary>
        private int _detailsIndex = -1;
        public int DetailsIndex {
            get { return _detailsIndex; }
            set { _detailsIndex = value; }
        }

        private LaserController _detailsController;
        public LaserController DetailsController {
            get { return _detailsController; }
            set {
                _detailsController = value;
                OnPropertyChanged("DetailsController");
            }
        }

        private ObservableCollection<SensorController> _detailsSensors;
        public ObservableCollection<SensorController> DetailsSensors {
            get { return _detailsSensors; }
            set {
                _detailsSensors = value;
                OnPropertyChanged("DetailsSensors");
            }
        }

        private ObservableCollection<StageController> _detailsStages;
        public ObservableCollection<StageController> DetailsStages {
            get { return _detailsStages; }
            set {
                _detailsStages = value;
                OnPropertyChanged("DetailsStages");
            }
        }

        private ObservableCollection<LddController> _detailsLdds;
        public ObservableCollection<LddController> DetailsLdds {
            get { return _detailsLdds; }
            set {
                _detailsLdds = value;
                OnPropertyChanged("DetailsLdds");
            }
        }

        private AuxOutputsController _detailsAuxController;
        public AuxOutputsController DetailsAuxController {
            get { return _detailsAuxController; }
            set {
                _detailsAuxController = value;
                OnPropertyChanged("DetailsAuxController");
            }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Order matters: the exception handler and key handler are hooked first, and settings are
        /// loaded before InitializeComponent and the DataContext assignment, so the first bindings
        /// see the loaded values.
        /// </summary>
        public MainWindow() {
            Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            // A class handler on Control fires for key-downs in any control of the application,
            // including other windows and dialogs, not just this window.
            EventManager.RegisterClassHandler(typeof(Control), Control.KeyDownEvent, new KeyEventHandler(this.Window_KeyDown));
            ReadSettings();
            InitializeComponent();
            DataContext = this;
            Logger.Log(LogType.User, "Program Start");

            // Created after InitializeComponent, so the grid's ItemsSource is set explicitly below
            // rather than relying on the earlier binding pass.
            ConnectedLasers = new ObservableCollection<ControllerBase>();
            DetailsSensors = new ObservableCollection<SensorController>();

            ConnectedLasers.CollectionChanged += ConnectedLasers_CollectionChanged;
            DetailsSensors.CollectionChanged += DetailSensors_CollectionChanged;

            DetailsVisible = false;
            SizeToContent = SizeToContent.Height;
            LaserControllerGrid.ItemsSource = ConnectedLasers;

            MessageTimer = new DispatcherTimer();
            MessageTimer.Interval = new TimeSpan(0, 0, 1);
            MessageTimer.Tick += MessageTimer_Tick;
            

            keyDownTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            keyDownTimer.Tick += keyDownTimer_Tick;

            _displayLogWindow = null;
        }
        #endregion

        /// <summary>
        /// A missing file and any other failure both fall back to the defaults. A missing folder
        /// raises DirectoryNotFoundException, which lands in the general branch, and a deserializer
        /// result that is not a SettingsData also gives the defaults.
        /// </summary>
        void ReadSettings() {
            try {
                var deserializer = new XmlSerializer(typeof(SettingsData));
                using (var reader = new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMEREN", "Settings.xml"), FileMode.Open)) {
                    var settings = deserializer.Deserialize(reader) as SettingsData;
                    Settings = settings ?? SettingsData.Defaults;
                }
                Logger.Log(LogType.User, "Settings loaded successfully");
            }
            catch(FileNotFoundException) {
                Logger.Log(LogType.User, "Settings file not found! Loading default settings");
                Settings = SettingsData.Defaults;
            }
            catch(Exception ex) {
                Logger.LogException(LogType.User, ex, "Error reading settings!");
                Logger.Log(LogType.User, "Loading default settings");
                Settings = SettingsData.Defaults;
            }
        }

        /// <summary>
        /// StreamWriter does not create missing folders, so if the settings folder does not exist
        /// the write throws and the catch below only logs it.
        /// </summary>
        void SaveSettings() {
            try {
                // The file is overwritten each time. Any failure is logged and dropped.
                using (var writer = new StreamWriter(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMEREN", "Settings.xml"))) {
                    var serializer = new XmlSerializer(typeof(SettingsData));
                    serializer.Serialize(writer, Settings);
                }
            }
            catch(Exception ex) {
                Logger.LogException(LogType.User, ex, "Error writing settings");
            }
        }
        #region Connection
        /// <summary>
        /// Every current controller is disconnected and the list cleared before the dialog opens.
        /// If the dialog is cancelled, nothing is reconnected and the grid stays empty.
        /// </summary>
        private void ConnectLasers() {
            foreach(ControllerBase con in ConnectedLasers) {
                con?.Disconnect(false);
            }
            ConnectedLasers.Clear();
            DetailsVisible = false;
            DetailsIndex = -1;

            var connectWindow = new ConnectWindow(connectedAddresses, lastInterface, Settings);
            connectWindow.Owner = this;
            // Subscribed only for the life of the modal dialog and detached again after it closes.
            connectWindow.InterfaceChanged += ConnectWindow_InterfaceChanged;
            connectWindow.ShowDialog();

            if (connectWindow.DialogResult == true) {
                connectedAddresses = connectWindow.CheckedAdresses;

                // Flattens all lists into one log string: [["A"],["B","C"]] gives "A, B, C".
                var addressesStr = new StringBuilder();
                for (int i = 0; i < connectedAddresses.Count; i++) {
                    if (i > 0) {
                        addressesStr.Append(", ");
                    }

                    addressesStr.Append(string.Join(", ", connectedAddresses[i]));
                }

                var addressList = addressesStr.ToString();


                Logger.Debug(addressList);
                Logger.Log(LogType.Connection, "Following addresses received for connection: [" + addressList + "]");

                // Indexes run across all groups first, then the standalone lasers, and advance
                // even when a connect fails. For [["A"],["B","C"]], B gets 0, C gets 1 and A gets
                // 2. Group numbers start at 1.
                var laserCounter = 0;
                var groupCounter = 1;

                // A laser system will be indicated by a new list being made, so we can skip the 1st list
                foreach (var laserSystem in connectedAddresses.Skip(1)) {
                    // The group is added to the grid even if none of its lasers connected.
                    var group = new GroupController();
                    group.GroupNumber = groupCounter++;

                    foreach (var laserUnit in laserSystem) {
                        var connectedLaser = new LaserController(this, laserUnit, laserCounter++);

                        // On success the laser's timer is started and its errors are routed to
                        // OnLaserErrored. On failure the user is told, and the laser is neither
                        // added nor kept.
                        if (connectedLaser.Connect()) {
                            connectedLaser.EnableTimer(true);
                            group.AddController(connectedLaser);

                            connectedLaser.LaserErrored += OnLaserErrored;
                        } else {
                            Logger.Log(LogType.Connection, "Unable to connect to laser at " + laserUnit, true);
                            MuiMessageBox.Show("Unable to make full connection to laser at " + laserUnit, MuiMessageBoxPreset.Error);
                        }
                    }

                    ConnectedLasers.Add(group);
                }

                // The 1st list will be singular lasers, so we iterate through them and add them back at the same indexes
                if (connectedAddresses.Count == 0) {
                    return;
                }
                // Standalone lasers are added after all groups, so they appear below the groups in
                // the grid.
                foreach (var singleLaserUnit in connectedAddresses.First()) {
                    var connectedLaser = new LaserController(this, singleLaserUnit, laserCounter++);

                    if (connectedLaser.Connect()) {
                        connectedLaser.EnableTimer(true);
                        ConnectedLasers.Add(connectedLaser);

                        connectedLaser.LaserErrored += OnLaserErrored;
                    } else {
                        Logger.Log(LogType.Connection, "Unable to connect to laser at " + singleLaserUnit, true);
                        MuiMessageBox.Show("Unable to make full connection to laser at " + singleLaserUnit, MuiMessageBoxPreset.Error);
                    }
                }
            }
            connectWindow.InterfaceChanged -= ConnectWindow_InterfaceChanged;
        }

        private void ConnectWindow_InterfaceChanged(object sender, IPAddress e) {
            lastInterface = e;
        }

        /// <summary>
        /// Besides disconnecting and clearing the grid, this also forgets the address lists, so the
        /// next connect dialog receives an empty selection.
        /// </summary>
        public void DisconnectLasers() {
            DetailsVisible = false;
            DetailsIndex = -1;

            foreach (ControllerBase con in ConnectedLasers) {
                con?.Disconnect(false);
            }
            ConnectedLasers.Clear();
            connectedAddresses.Clear();
        }
        #endregion

        #region Top Menu Events

        private void ConnManageClk(object sender, RoutedEventArgs e) {
            Logger.Log(LogType.User, "Manage connections button clicked");
            ConnectLasers();
        }

        private void ConnDisconnClk(object sender, RoutedEventArgs e) {
            Logger.Log(LogType.User, "Disconnect button clicked");
            DisconnectLasers();
        }

        /// <summary>
        /// Settings is changed in place here rather than replaced, so the change notification must
        /// be raised by hand for bindings to update.
        /// </summary>
        private void EmergencyStopItem_Click(object sender, RoutedEventArgs e) {
            Settings.EStopActive = !Settings.EStopActive;
            OnPropertyChanged("Settings");
        }

        /// <summary>
        /// Refuses while any laser is enabled. If lasers are only connected, the user must agree to
        /// disconnect them first. With nothing connected, the updater opens directly.
        /// </summary>
        private void FirmwareUpdateClk(object sender, RoutedEventArgs e) {
            if(AnyLasersEnabled) {
                MuiMessageBox.Show("Laser(s) are currently enabled! Please disable all lasers and try again", MuiMessageBoxPreset.Error);
                return;
            } else if(ConnectedLasers.Any()) { 
                if(MuiMessageBox.Show("Warning! Firmware Updater requires all lasers to be disconnected! Would you like to disconnect all lasers and proceeed?", MuiMessageBoxPreset.Confirmation) == MessageBoxResult.Yes) {
                    DisconnectLasers();
                } else {
                    return;
                }

            }

            Logger.Log(LogType.User, "Config tool button clicked");
            var updaterWindow = new LCDUDEWindow(Settings, null, null);
            updaterWindow.ShowDialog();
        }

        private void AboutClk(object sender, RoutedEventArgs e) {
            Logger.Log(LogType.User, "About button clicked");
            var about = new AboutWindow();
            about.ShowDialog();
        }

        private void DownloadLogClk(object sender, RoutedEventArgs e) {
            Logger.Log(LogType.User, "Log Download button clicked");
            // Defaults to a .log file in the user's Downloads folder; the log is written only if
            // the user confirms.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog();

            saveFileDialog.RestoreDirectory = false;
            string downloadsPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            saveFileDialog.FileName = "TORMEREN";
            saveFileDialog.DefaultExt = ".log";
            saveFileDialog.InitialDirectory = Path.Combine(downloadsPath, "Downloads");
            saveFileDialog.Filter = "Log (*.log)|*.log|All Files (*.*)|*.*";

            if(saveFileDialog.ShowDialog() == true) { 
                Logger.SaveLog(saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// Collects lasers from both top-level LaserController items and the children of each
        /// group, then writes each one's serial number followed by its controller error log.
        /// </summary>
        private void GetFirmwareLogClk(object sender, RoutedEventArgs e) {
            Logger.Log(LogType.User, "Get Firmware Logs button clicked");
            var lasers = new List<LaserController>();
            foreach (var controller in ConnectedLasers) {
                if (controller is LaserController) {
                    lasers.Add(controller as LaserController);
                } else if (controller is GroupController) {
                    foreach (var laser in controller.ChildControllers) {
                        lasers.Add(laser);
                    }
                }
            }

            var sb = new StringBuilder();
            for(int i = 0; i < lasers.Count; i++) {
                sb.AppendLine(lasers[i].SerialNumber.ToString());
                sb.Append(lasers[i].Arduino.GetErrorLog());
            }
            // The combined text goes to the console, and also to a file if the user picks one; the
            // .csv extension is only the default and the text is not reformatted.
            Console.WriteLine(sb.ToString());

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.RestoreDirectory = false;
            string downloadsPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            saveFileDialog.FileName = "TORMEREN Firmware Logs";
            saveFileDialog.DefaultExt = ".csv";
            saveFileDialog.InitialDirectory = Path.Combine(downloadsPath, "Downloads");
            saveFileDialog.Filter = "CSV (*.csv)|*.csv|All Files (*.*)|*.*";
            if (saveFileDialog.ShowDialog() == true) {
                File.WriteAllText(saveFileDialog.FileName, sb.ToString());
            }
        }

        /// <summary>
        /// Uses the same flattening of standalone and grouped lasers as the firmware-log export
        /// before opening the uptime dialog.
        /// </summary>
        private void UptimeViewClk(object sender, RoutedEventArgs e) {
            Logger.Log(LogType.User, "Uptime button clicked");

            var lasers = new List<LaserController>();
            foreach (var controller in ConnectedLasers) {
                if (controller is LaserController) {
                    lasers.Add(controller as LaserController);
                } else if (controller is GroupController) {
                    foreach (var laser in controller.ChildControllers) {
                        lasers.Add(laser);
                    }
                }
            }

            var uptimeWindow = new AddTimeWindow(lasers);
            uptimeWindow.ShowDialog();
        }

        /// <summary>
        /// While this dialog is open, stopKeyWindow is set, so the stop key is not swallowed and
        /// can be captured as the new key. The field is reset afterwards, and the notification is
        /// raised by hand because Settings is changed in place.
        /// </summary>
        private void ChangeKeyClk(object sender, RoutedEventArgs e) {
            stopKeyWindow = new EnterKeyWindow();
            if(stopKeyWindow.ShowDialog() == true) {
                Settings.EStopKey = stopKeyWindow.Key;
                OnPropertyChanged("Settings");
            }

            stopKeyWindow = null;
        }
        /// <summary>
        /// GetSettings supplies a replacement object. The sidebar's LDD height is recomputed
        /// because EnableLDDPanelResize may have changed.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e) {
            var settingsWindow = new SettingsWindow(Settings);
            Logger.Log(LogType.User, "Settings Window opened"); 
            if(settingsWindow.ShowDialog() == true) {
                Settings = settingsWindow.GetSettings();
                Logger.Log(LogType.User, "Settings Updated"); 
                if(DetailsVisible){ // update details window if visible and LDD panel resized setting is changed
                    CalculateLDDWrapTableHeight();
                }
            }
        }

        private void DisplayLog_Click(object sender, RoutedEventArgs e) {
            // A closed log window is no longer loaded and is recreated. A loaded one is brought
            // forward, or shown again if hidden.
            if (_displayLogWindow == null || !_displayLogWindow.IsLoaded) {
                _displayLogWindow = new DisplayLogWindow { Owner = this };
                _displayLogWindow.Show();
            } else {
                if (_displayLogWindow.IsVisible) {
                    _displayLogWindow.Activate();
                } else {
                    _displayLogWindow.Show();
                }
            }
        }
        #endregion

        /// <summary>
        /// Toggles the interlock of the row's controller, then moves keyboard focus back to the
        /// window.
        /// </summary>
        private void InterlockClearButton(object sender, RoutedEventArgs e) {
            var controller = (sender as FrameworkElement).DataContext as ControllerBase;

            controller?.SetInterlock(!controller.InterlockActive);

            Focus();
        }

        #region Details Sidebar
        /// <summary>
        /// Uid must parse as an integer or Parse throws. Clicking the open laser's button again
        /// closes the pane, another button switches lasers, and any button opens a closed pane. For
        /// example, with the pane open on 2, clicking 2 closes it and sets the index to -1, while
        /// clicking 5 moves it to 5.
        /// </summary>
        private void DetailViewButton(object sender, RoutedEventArgs e) {
            var buttonIndex = Int32.Parse((sender as Button).Uid);
            var controller = (sender as FrameworkElement).DataContext as ControllerBase;
            // A group has no details of its own.
            if (!(controller is LaserController)) {
                return;
            }
            if (buttonIndex == DetailsIndex && DetailsVisible) {
                Logger.Log(LogType.User, "Details pane closed");
                DetailsController.DetailsVisible = false;
                DetailsVisible = false;
                DetailsIndex = -1;
            } else if (DetailsVisible) {
                DetailsIndex = buttonIndex;
                DetailsController.DetailsVisible = false;
                SetDetailsControllers(controller);
            } else {
                DetailsIndex = buttonIndex;
                DetailsVisible = true;
                SetDetailsControllers(controller);
            }
        }

        /// <summary>
        /// Only a selected sensor that is both in error and latching is cleared by a double-click;
        /// others are ignored.
        /// </summary>
        private void SensorTable_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            var sensor = (sender as DataGrid).SelectedItem as SensorController;

            if (sensor != null && sensor.InError && sensor.IsLatching) {
                sensor.ClearError();
            }
        }

        /// <summary>
        /// DetailsController must be set before CalculateLDDWrapTableHeight, which reads it. The
        /// LDD list shown is a new collection built from the final stage's LDDs, not the stage's
        /// own list.
        /// </summary>
        private void SetDetailsControllers(ControllerBase controller) {
            DetailsController = controller as LaserController;
            Logger.Log(LogType.User, string.Format("Details pane opened to {0}", DetailsController.SerialNumber));
            DetailsController.DetailsVisible = true;
            var data = DetailsController.Data;
            CalculateLDDWrapTableHeight();
            DetailsSensors = data.Sensors;
            DetailsStages = data.Stages;
            DetailsAuxController = data.AuxOutputs;
            DetailsLdds = new ObservableCollection<LddController>(data.GetFinalStage().LDDs);
        }

        /// <summary>
        /// With resizing on, the table gets 40 px per LDD plus the splitter buffer: 6 LDDs give
        /// 244. Otherwise it is a fixed 164. This needs a non-null DetailsController.
        /// </summary>
        private void CalculateLDDWrapTableHeight() {
            if (Settings.EnableLDDPanelResize) {
                var lddBuffer = 4; // buffer for gridsplitter
                var lddFullHeight = (DetailsController.Data.GetFinalStage().LDDs.Count * 40) + lddBuffer;
                LDDWrapTable.Height = lddFullHeight;
            } else {
                LDDWrapTable.Height = 164;
            }
        }
        #endregion

        private void ExpandControllersButton_Click(object sender, RoutedEventArgs e) {
            var controller = (sender as FrameworkElement).DataContext as GroupController;

            if(controller != null) {
                controller.ChildrenVisible = !controller.ChildrenVisible;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnLaserErrored(object sender, LaserErrorEventArgs args) {
            var laser = sender as LaserController;
            var error = args.Err;
            // Every error is logged in full before deciding whether the user sees it.
            Logger.Log(LogType.Laser, string.Format("OnLaserErrored() S/N: {0}, Laser Index: {1}, Error Code: {2}, Error Message: {3}, Component Type: {4}, Index: {5}, Source: {6}", laser?.SerialNumber, laser?.Index, error.Err, FullLaserError.GetErrorStr(error.Err), error.CType, error.Idx, error.Source), true);
            // Lost communication removes the laser. The source is set to ArduinoCmd so a message
            // is shown, the sidebar is closed if its index matches, and the laser is disconnected
            // and dropped from the grid.
            if (error.Err == LaserError.NoComm) {
                error.Source = LaserErrorSource.ArduinoCmd;
                if (laser?.Index == DetailsIndex) {
                    DetailsVisible = false;
                    DetailsIndex = -1;
                    laser.DetailsVisible = false;
                }
                laser?.Disconnect(true);

                ConnectedLasers.Remove(laser);
            }

            // Errors whose source is the update timer are only logged. A command error or any
            // sensor error gives a general message, an unsolicited one says the pump diodes were
            // disabled, and any other source shows just "Error".
            if (error.Source != LaserErrorSource.UpdateTimer) {
                string message = "Error";
                if (error.Source == LaserErrorSource.ArduinoCmd || error.CType == ComponentType.Sensor) {
                    message = "An error has occurred:\n     " + error.GetErrorStr(laser, true);
                } else if (error.Source == LaserErrorSource.ArduinoUnsolicited) {
                    message = "Pump diodes have been disabled due to the following error:\n     " + error.GetErrorStr(laser, true);
                }

                Logger.Log(LogType.Laser, string.Format("Critical error has occurred! Here is everything I know: \n\t Error code: {0} \n\t Error Message: {1} ", error.Err, FullLaserError.GetErrorStr(error.Err)) +
                    string.Format("\n\t Component type: {0} \n\t Index: {1} \n\t Source: {2}", error.CType, error.Idx, error.Source), true);
                // Batches errors: two errors within the same second produce one box with both
                // texts separated by a blank line.
                if (MessageTimer.IsEnabled) {
                    _errorMessage += "\n\n" + message;
                } else {
                    _errorMessage = message;
                    MessageTimer.Start();
                }
            }
        }

        /// <summary>
        /// The timer is stopped before showing the box, so errors arriving after this tick start a
        /// new batch instead of appending to text already shown.
        /// </summary>
        void MessageTimer_Tick(object sender, EventArgs e) {
            try {
                MessageTimer.Stop();
                MuiMessageBox.Show(_errorMessage, MuiMessageBoxPreset.Error);
            }
            catch (Exception ex) {
                Logger.Log(LogType.Laser, string.Format("Failed to display error message: '{0}', exception: {1}, {2}", _errorMessage, ex, ex.Message));
            }
        }

        /// <summary>
        /// When the stop is armed, the stop key sets the interlock on every top-level controller
        /// and starts the 500 ms lockout, and repeats during the lockout are swallowed. The key is
        /// marked handled even when the stop is not armed, unless the key-change dialog is open.
        /// </summary>
        void Window_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Settings.EStopKey) {
                if (Settings.EStopActive) {
                    if (_keyDownLock) {
                        e.Handled = true;
                        return;
                    }

                    foreach (ControllerBase con in ConnectedLasers) {
                        con.SetInterlock(true);
                    }

                    _keyDownLock = true;
                    keyDownTimer.Start();
                }
                if (stopKeyWindow == null) {
                    e.Handled = true;
                }
            }
        }

        void keyDownTimer_Tick(object sender, EventArgs e) {
            _keyDownLock = false;
            keyDownTimer.Stop();
        }

        /// <summary>
        /// If any laser is enabled, OK disables every top-level controller and continues closing;
        /// Cancel aborts the close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (AnyLasersEnabled) {
                var result = MuiMessageBox.Show("One or more lasers are currently enabled.\nPlease disable them before exiting the software.\n\nClick OK to disable all lasers and exit the software.", "Lumetra Systems", MessageBoxButton.OKCancel, MuiMessageBoxImage.Error);
                if (result == MessageBoxResult.OK) {
                    foreach (ControllerBase controller in ConnectedLasers) {
                        controller.LaserEnabled = false;
                    }
                } else {
                    e.Cancel = true;
                    return;
                }
            }
            // Only top-level LaserController items are visited here to close their extra windows.
            foreach (ControllerBase controller in ConnectedLasers) {
                if (controller is LaserController laser) {
                    laser.tpcWindow?.Close();
                    laser.ttgw?.Close();
                }
            }

            _displayLogWindow?.Close();
            SaveSettings();
        }

        /// <summary>
        /// Connecting starts once the window's content is first rendered, so the connect dialog can
        /// take this window as its owner.
        /// </summary>
        protected override void OnContentRendered(EventArgs e) {
            ConnectLasers();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ConnectedLasers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            OnPropertyChanged("ConnectedLasers");
        }

        private void DetailSensors_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs E) {
            OnPropertyChanged("DetailSensors");
        }
        /// <summary>
        /// Shutdown path for any unhandled UI exception. Disconnect errors are swallowed so the
        /// report is still shown and logged. The finally block saves settings and exits with -1
        /// whatever happens in between.
        /// </summary>
        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            try
            {
                try
                {
                    foreach (ControllerBase con in ConnectedLasers)
                    {
                        con.Disconnect(false);
                    }
                }
                catch { }
                var unhandledExceptionMessage = "The application has encountered an unexpected problem and will now close." + Environment.NewLine +
                    "The following information has been collected in the log; please send \"C:\\ProgramData\\TORMEREN.log\" in an email to TORMEREN technical support." + Environment.NewLine + Environment.NewLine +
                    "Exception Type: " + e.Exception.GetType().ToString() + Environment.NewLine +
                    "Exception Source: " + e.Exception.Source + Environment.NewLine +
                    "Error Message: " + e.Exception.Message + Environment.NewLine + Environment.NewLine +
                    "Stack: " + e.Exception.StackTrace;

                MuiMessageBox.Show(unhandledExceptionMessage, MuiMessageBoxPreset.Error);
                Logger.Log(LogType.Laser, "Critical Error! Application crashing! Details Below \n" + unhandledExceptionMessage, true);
            }
            finally
            {
                SaveSettings();
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Both toggles act on the sidebar laser, so they need DetailsController to be set.
        /// </summary>
        private void TPCGraphToggle_Click(object sender, RoutedEventArgs e) {
            DetailsController.TTGWOpen = true;
        }

        private void TPCWindowToggle_Click(object sender, RoutedEventArgs e) {
            DetailsController.TPCOpen = true;
        }

        private void root_Loaded(object sender, RoutedEventArgs e) {
        }

        /// <summary>
        /// Clamps the dragged height between 204 (40 + 80 + 80 + 4) and the full LDD height. With 6
        /// LDDs the full height is 244, so a drag to 300 gives 244 and a drag to 150 gives 204.
        /// With 3 LDDs the full height is 124, and Min then always gives 124.
        /// </summary>
        private void ResizeLDDGridThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) {
            var lddBuffer = 4; // buffer for gridsplitter
            var lddFullHeight = (DetailsController.Data.GetFinalStage().LDDs.Count * 40) + lddBuffer;
            var newHeight = LDDWrapTable.ActualHeight + e.VerticalChange;
            
            LDDWrapTable.Height = Math.Min(Math.Max(40 + 80 + 80 + lddBuffer, newHeight), lddFullHeight);
        }

        private void ResizeLDDGridThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) {
            
        }

        private void ResizeLDDGridThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
            
        }
    }
}
