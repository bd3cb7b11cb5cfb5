///New connect window. primarily designed for multi-connect
///Each log is assigned to a group. each group links to a control
///control management is now done here. nothing is done in the main window

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using CommandMessenger;

namespace OpticalLaserControl
{
    /// <summary>
    /// Interaction logic for ConnectWindow.xaml
    /// </summary>
    public partial class ConnectWindow : Window
    {
        public ObservableCollection<AvalibleLaserController> FoundControllers;
        /// <summary>
        /// Static and replaced each time a window is constructed, so it holds the addresses from
        /// the most recently opened window. It stops the same address being added twice across the
        /// given list, the serial scan and the TCP scan.
        /// </summary>
        public static HashSet<string> ConnectedAddresses;


        private List<List<string>> GivenAddresses;
        public List<List<string>> CheckedAdresses;
        private List<Key> KeysDown;
        private IPAddress searchInterface;
        
        private static readonly int _maxGroups = 16;
        private static DeviceNotifier _notifier = new DeviceNotifier();
        private readonly SettingsData _settings;
        /// <summary>One scan at a time: a scan asked for while one runs waits for it.</summary>
        private readonly SemaphoreSlim _scanLock = new SemaphoreSlim(1);
        

        //FoundControllers contains instances of all Avalible Controllers. 3 Inits: from Control Window (given) from Scans and from Settins (Inits)


        //If it has a CommandMessenger then it has confirmed it is a controller (direct from it)
        //else if not but has a given connection then gives you option to remove from list 
        //else can only get on refresh (i.e. resists disconnects)


        /// <summary>
        /// Raised when a scan has completed
        /// </summary>
        public event EventHandler Update;

        public event EventHandler<IPAddress> InterfaceChanged;

        /// <summary>
        /// Instiantiates the connect window with the given connections list
        /// </summary>
        /// <param name="addresses"></param>
        public ConnectWindow(List<List<string>> addresses, IPAddress lastInterface, SettingsData settings)
        {

            InitializeComponent();

            Logger.Log(LogType.Connection, "Connect window opened");

            // Init Window's Properties
            FoundControllers = new ObservableCollection<AvalibleLaserController>();
            ConnectedAddresses = new HashSet<string>();
            GivenAddresses = addresses;


            // Init Global Groups
            AvalibleLaserController.Groups = new ObservableCollection<string>(new[]{"None" ,"Group 1" });

            // Establish Window's Data
            ConnectionsGrid.DataContext = FoundControllers;

            //Other form stuff
            KeysDown = new List<Key>();

            //Interface stuff
            var hostAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

            // Only IPv4 addresses are offered. If the host has none, interfaceAddresses is empty
            // and indexing it throws.
            var interfaceAddresses = Array.FindAll(hostAddresses,x => x.AddressFamily == AddressFamily.InterNetwork);

            interfaceSelectionBox.ItemsSource = interfaceAddresses;
            // Setting SelectedIndex raises InterfaceSelectionBox_SelectionChanged, which already
            // sets searchInterface and raises InterfaceChanged before any subscriber can exist.
            interfaceSelectionBox.SelectedIndex = 0;
            searchInterface = interfaceAddresses[0];
            if(lastInterface != null && Array.IndexOf(interfaceAddresses, lastInterface) != -1)
            {
                interfaceSelectionBox.SelectedItem = lastInterface;
            }

            _settings = settings;

            if (!_settings.ScanSerial)
            {
                ConnectionSpecials.Visibility = Visibility.Visible;
                ConnectionSpecials.Content = "Serial Connections Disabled";
            }

            // When both scans are disabled only the TCP message is shown, since it overwrites the
            // serial one.
            if (!_settings.ScanEthernet)
            {
                ConnectionSpecials.Visibility = Visibility.Visible;
                ConnectionSpecials.Content = "TCP Connections Disabled";
            }
        }

        private void Notifier_NotifyUsbRemoved_(object sender, System.EventArgs e)
        {
            // detect it is a Serial scan
            if (!_settings.ScanSerial) { return; }
            // The USB notifier may raise this off the UI thread, so the scan is started through
            // the dispatcher because Scan touches controls directly.
            Dispatcher.Invoke(new Action(async () => await Scan()));
        }

        private void Notifier_NotifyUsbAdded_(object sender, System.EventArgs e)
        {
            //detect it is a Serial scan
            if (!_settings.ScanSerial) { return; }
            Dispatcher.Invoke(new Action(async () => await Scan()));
        }

        


        private void ConnectExisting(List<List<string>> addresses)
        {
            //Attemps to connect to all connections given by main. 
            //updates Given addresses to remove ones that didnt respond (they have since disconnected)
            int groupIndex = 0;

            foreach (List<string> group in addresses)
            {
                foreach (string address in group)
                {
                    // Still listed from an earlier scan: its entry already holds it.
                    if (ConnectedAddresses.Contains(address))
                    {
                        continue;
                    }

                    Logger.Log(LogType.Connection, "Trying to confirm connection to " + address);
                    AvalibleLaserController cl = new AvalibleLaserController(address);
                    // Given addresses arrive as one list per group, so the outer list position
                    // becomes the group index, with 0 being "None".
                    cl.GroupIndex = groupIndex;
                    if (cl.Connected)
                    {
                        cl.Checked = true;
                        // add to sorted list of connections with statues.
                        Dispatcher.Invoke(new Action(delegate { FoundControllers.Add(cl); })); //invoking here makes sure there are no issues when the scanners are still runnina asyncronously
                        ConnectedAddresses.Add(cl.Address);
                        Logger.Log(LogType.Connection, "Successfully reconected to " + address);
                    }

                    else
                    {
                        Logger.Log(LogType.Connection, "failed to reconnect to laser controller at " + address);
                    }

                }
                groupIndex++;
            }

        }


        protected override async void OnContentRendered(EventArgs e)
        {
            //Runs when window is shown for the first time
            //Scans for all connections
            _notifier.StartInsertUSBHandler();
            _notifier.NotifyUsbAdded_ += Notifier_NotifyUsbAdded_;
            _notifier.StartRemoveUSBHandler();
            _notifier.NotifyUsbRemoved_ += Notifier_NotifyUsbRemoved_;
            await Scan();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The notifier is static and outlives this window.
            _notifier.NotifyUsbAdded_ -= Notifier_NotifyUsbAdded_;
            _notifier.NotifyUsbRemoved_ -= Notifier_NotifyUsbRemoved_;
            base.OnClosed(e);
        }

        public async Task Scan()
        {
            await _scanLock.WaitAsync();
            SetWaitCursor();
            //Resets the connections list and then scans for active connections
            //This happens on window load as well as when the refresh button is pressed or when the window is coming back into focus.
            //If some connections have been lost but are now back then update the list
            //if some are missing then leave the list as is and let the user discover that they are missing


            //disable so users don't spawm too many.
            okButton.IsEnabled = false;
            connectAllButton.IsEnabled = false;
            refreshButton.IsEnabled = false;
            cancelButton.IsEnabled = false;

            ConnectionCounter.Content = "Scanning...";
            
            //First confirms already found ones are still connected.

            List<AvalibleLaserController> deleteOnFail = new List<AvalibleLaserController>();

            // Controllers that no longer answer are collected and removed after the loop, because
            // removing from the collection while enumerating it would throw.
            foreach (var con in FoundControllers)
            {
                if (!con.CheckConnection())
                {
                    deleteOnFail.Add(con);
                }
            }

            foreach(var con in deleteOnFail)
            {
                FoundControllers.Remove(con);
                // They also leave ConnectedAddresses, so a later scan in this pass can rediscover
                // them at the same address.
                ConnectedAddresses.Remove(con.Address);
            }

            Logger.Log(LogType.Connection, "Refreshing connect window controllers");

            // The scans block on WMI and the network, so they run off the UI thread. Every change
            // to FoundControllers and every label update inside is marshalled back through
            // Dispatcher.Invoke.
            await Task.Run(() =>
            {
                // Given addresses are confirmed before the serial and TCP scans. Their addresses
                // then sit in ConnectedAddresses, and the scanners skip them rather than adding
                // duplicates with no group.
                ConnectExisting(GivenAddresses);
                
                // Serial Scan
                if (_settings.ScanSerial) 
                {
                    Dispatcher.Invoke(new Action(delegate { ConnectionCounter.Content = "Scanning Serial..."; }));
                    ScanCOMPorts();
                }
                // TCP Scan
                if (_settings.ScanEthernet)
                {
                    Dispatcher.Invoke(new Action(delegate { ConnectionCounter.Content = "Scanning TCP..."; }));
                    ScanTCPPorts("OEI_LC1");
                }

            });

            
            ConnectionCounter.Content = "Scan complete: " + FoundControllers.Count.ToString() + " lasers found";

            SetNormalCursor();
           
            //Update ui

            okButton.IsEnabled = true;
            connectAllButton.IsEnabled = true;
            refreshButton.IsEnabled = true;
            cancelButton.IsEnabled = true;



            // Raised only after the buttons are re-enabled and the count is shown, so subscribers
            // see the finished list.
            Update?.Invoke(this, new EventArgs());
            _scanLock.Release();
        }

        private void ScanCOMPorts()
        {
            Logger.Log(LogType.Connection, "Scanning Serial ports");

            var searcher = new ManagementObjectSearcher(@"SELECT * FROM WIN32_SerialPort");

            var ports = searcher.Get();

            Logger.Log(LogType.Connection, ports.Count + " devices found on SerialPort");
            foreach (var port in ports.Cast<ManagementObject>())
            {
                var deviceId = port["DeviceID"].ToString();
                // Only entries whose DeviceID names a COM port are considered, and only the two
                // descriptions below count as controllers.
                if (deviceId.Contains("COM"))
                {
                    var description = port["Description"].ToString();
                    if (description.Equals("Arduino Mega 2560", StringComparison.OrdinalIgnoreCase) ||
                        description.Equals("USB Serial Device", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Log(LogType.Connection, "Laser controller found at " + deviceId + " named " + description);
                        if (!ConnectedAddresses.Contains(deviceId))
                        {
                            Logger.Log(LogType.Connection, "Identified device that is not already connected at " + deviceId);
                            AvalibleLaserController cl = new AvalibleLaserController(deviceId);
                            Dispatcher.Invoke(new Action(delegate { FoundControllers.Add(cl); })); //invoking here makes sure there are no issues when the scanners are still runnina asyncronously
                            ConnectedAddresses.Add(cl.Address);
                        }
                        else
                        {
                            Logger.Log(LogType.Connection, "Already connected to controller at " + deviceId, true);
                        }
                    }
                }
            }
            ports.Dispose();
            searcher.Dispose();
        }




        private void ScanTCPPorts(string searchCode = null)
        {
            Logger.Log(LogType.Connection, "Scanning TCP ports for code " + searchCode);

            foreach(var s in _settings.BlacklistedIds)
            {
                Logger.Log(LogType.Connection, "Blacklisted ID: " + s);
            }

            // we need to know what network interfaces we are scanning through, rather than just IPv4 prefix
            var networkInterfaces = NetworkInterfaceInfo.GetAvailableInterfaces()
                .Where(ni => !_settings.BlacklistedIds.Contains(ni.Id)).ToList(); // Get network interfaces and filter out ones we don't want

            foreach (var ni in networkInterfaces)
            {
                Logger.Log(LogType.Connection, $"Scanning network interface: {ni.Name} ({ni.Id})");

                foreach (var ipAddress in ni.IpAddresses)
                {
                    Logger.Log(LogType.Connection, $"Scanning IP address: {ipAddress}");

                    var search = new PriteVoSearch(ipAddress);

                    // Each address is searched with a timeout of 1000 and the "OEI_LC1" code
                    // passed by Scan, one address after another, so total scan time grows with the
                    // number of addresses.
                    var ports = search.GetPortNames(1000, searchCode);

                    Logger.Log(LogType.Connection, $"{ports.Length} devices found on TCP ({ipAddress})");

                    foreach (var port in ports)
                    {
                        Logger.Log(LogType.Connection, "Laser controller found at " + port);
                        if (!ConnectedAddresses.Contains(port))
                        {
                            Logger.Log(LogType.Connection, "Identified device that is not already connected at " + port);
                            AvalibleLaserController cl = new AvalibleLaserController(port);
                            Dispatcher.Invoke(new Action(delegate { FoundControllers.Add(cl); })); //invoking here makes sure there are no issues when the scanners are still running asyncronously
                            ConnectedAddresses.Add(cl.Address);

                        }
                        else
                        {
                            Logger.Log(LogType.Connection, "Alreaddy connected to controller at " + port, true);
                        }
                    }
                }
            }
        }






        #region uiInteractions

        private void SetWaitCursor()
        {
            Cursor = Cursors.Wait;
            refreshButton.Cursor = Cursors.Wait;
            okButton.Cursor = Cursors.Wait;
            ConnectionCounter.Cursor = Cursors.Wait;
        }

        private void SetNormalCursor()
        {
            Cursor = Cursors.Arrow;
            refreshButton.Cursor = Cursors.Arrow;
            okButton.Cursor = Cursors.Arrow;
            ConnectionCounter.Cursor = Cursors.Arrow;
        }



        private void FinalizeConnections()
        {
            //update checked adresses with desired descisions. then set as result and close window

            CheckedAdresses = new List<List<string>>();

            foreach (AvalibleLaserController acl in FoundControllers)
            {
                if (acl.Checked)
                {
                    // Grows the outer list until index GroupIndex exists, so a controller in group
                    // 3 with none in groups 1 and 2 yields four lists, the middle two empty until
                    // they are pruned below.
                    while (acl.GroupIndex > CheckedAdresses.Count - 1)
                    {
                        CheckedAdresses.Add(new List<string>());
                    }

                    CheckedAdresses[acl.GroupIndex].Add(acl.Address);
                }
            }

            //remove any empty groups

            bool first = true;
            // Empty groups are collected first and removed afterwards because removing from
            // CheckedAdresses while enumerating it would throw.
            List<List<string>> emptyGroups = new List<List<string>> { };
            foreach (List<string> group in CheckedAdresses)
            {


                // The first list (group 0, "None") is always kept even when empty, so index 0
                // keeps its meaning and only higher groups shift down after removal.
                if (first)
                {
                    //do nothing

                    first = false;
                }
                else
                {
                    if (group.Count == 0)
                    {
                        emptyGroups.Add(group);
                    }

                }

            }
            foreach (List<string> group in emptyGroups)
            {
                CheckedAdresses.Remove(group);
            }

            //should have refreshed and collected checklist by now

            Logger.Log(LogType.Connection, "Connect Window closed; Laser list updated");
            // exit with true
            DialogResult = true;
        }


        private void ConnectAllConnections()
        {
            // This connects all avalible controllers

            foreach (var avl in FoundControllers)
            {
                // Connect All only ticks controllers with compatible firmware and a nonzero serial
                // number, and it closes the dialog at once. The header menu version below checks
                // firmware only and keeps the dialog open.
                if(avl.FirmwareCompatible && avl.SerialNumber != 0)
                avl.Checked = true;
            }

            FinalizeConnections();
        }

        #endregion

        #region ButtonMethods
        
        //Called to refresh controllers. Not that if the coontroller is already being used this will fail

        public void Refresh()
        {
            foreach (var avl in FoundControllers)
            {
                avl.Refresh();
            }
        }

        /// <summary>
        /// Sets up a LCDUDEWindow for the appropriate laser and then updates if needbe
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConfigButton_Click(object sender, RoutedEventArgs e)
        {

            var acl = (sender as Button).DataContext as AvalibleLaserController;

            new LCDUDEWindow(_settings, acl.Address, this) { Owner = this }.ShowDialog();

            // The config window may change a controller, so every listed controller refreshes
            // afterwards.
            Refresh();
        }

        private async void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            //refreshbutton calls Scanners
            await Scan();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            //update probe list and go home
            FinalizeConnections();
        }

        private void connectAllButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectAllConnections();

        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // exit with false (updates then wont occur)
            Logger.Log(LogType.Connection, "Connect Window closed; Laser list not updated");

            // Setting DialogResult closes the dialog, and false tells the caller to keep its
            // existing list.
            DialogResult = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {

            //only if confirm key (return) and when not clicking
            if (e.Key == Key.Return)
            {
                FinalizeConnections();
                return;
            }

            // Marks every key other than Return as handled, so the grid and toggle buttons that
            // share this handler do not also act on it.
            e.Handled = true;

            // Stop here if we aren't scanning TCP ports, otherwise the rest of the operation is pointless
            if (!_settings.ScanEthernet)
            {
                return;
            }

            //entering interface selection mode
            KeysDown.RemoveAll(Keyboard.IsKeyUp);
            if (KeysDown.IndexOf(e.Key) >= 0)
            {
                return;
            }
            KeysDown.Add(e.Key);
            // The interface selector only appears when exactly O and E are held together; keys
            // released since are dropped from KeysDown above.
            if (KeysDown.IndexOf(Key.O) >= 0 && KeysDown.IndexOf(Key.E) >= 0 && KeysDown.Count == 2)
            {
                interfaceSelectionPanel.Visibility = Visibility.Visible;
            }
        }
        private void GroupBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //add or remove groups

            // get max
            int highestGroupIndex = 0;
            foreach (AvalibleLaserController avl in FoundControllers)
            {
                if (avl.GroupIndex > highestGroupIndex)
                {
                    highestGroupIndex = avl.GroupIndex;
                }
            }

            int groupsCount = AvalibleLaserController.Groups.Count;

            // When the highest group in use is the last listed group, one more group is added so
            // the user always has an unused group to pick, capped at _maxGroups entries. Example:
            // Groups holds "None" and "Group 1" and a controller picks index 1, so "Group 2" is
            // appended.
            if( highestGroupIndex == groupsCount - 1 && groupsCount < _maxGroups) //create new group
            {
                AvalibleLaserController.Groups.Add("Group " + groupsCount.ToString());
   
            }
            else if(highestGroupIndex <= groupsCount - 3) //remove empty group
            {

                // Runs from the end backwards so RemoveAt never shifts an index that is still to
                // be removed.
                for(int i = groupsCount - 1; i > highestGroupIndex + 1; i--)
                {
                    AvalibleLaserController.Groups.RemoveAt(i);
                }
            }


        }

        #endregion

        #region quickMenu
        private void ConnectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (AvalibleLaserController avl in FoundControllers)
            {
                if (avl.FirmwareCompatible)
                {
                    avl.Checked = true;
                }
            }
        }
        private void ConnectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (AvalibleLaserController avl in FoundControllers)
            {
                avl.Checked = false;
            }
        }

        private void GroupClear_Click(object sender, RoutedEventArgs e)
        {
            foreach (AvalibleLaserController avl in FoundControllers)
            {
                avl.GroupIndex = 0;
            }
        }


        #endregion

        private void InterfaceSelectionBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var interf = interfaceSelectionBox.SelectedItem as IPAddress;
            searchInterface = interf;

            InterfaceChanged?.Invoke(this, interf);
        }
    }



    /// <summary>
    /// Creates the emergency stop text of the Emergency Stop menu header
    /// </summary>

    class EStopLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Value must be a boxed Key, otherwise the cast throws.
            var key = (Key)value;

            return string.Format("EMERGENCY STOP MODE ({0})", key);
            
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
