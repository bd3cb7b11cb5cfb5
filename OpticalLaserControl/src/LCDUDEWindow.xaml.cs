using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace OpticalLaserControl
{
	public partial class LCDUDEWindow : Window, INotifyPropertyChanged
	{
		public List<string> FoundPorts
		{
			get => _foundPorts;
			set
			{
				_foundPorts = value;
				OnPropertyChanged(nameof(FoundPorts));
			}
		}

		// List for found ports that LC DUDE will update on

		public string FirmwareStatusMessage
		{
			get => _firmwareStatusMessage;
			set
			{
				_firmwareStatusMessage = value;
				OnPropertyChanged(nameof(FirmwareStatusMessage));
			}
		}

		public SolidColorBrush FirmwareStatusColor
		{
			get => _firmwareStatusColor;
			set
			{
				_firmwareStatusColor = value;
				OnPropertyChanged(nameof(FirmwareStatusColor));
			}
		}

		public bool UpdateFirmware
		{
			get => _updateFirmware;
			set
			{
				_updateFirmware = value;
				if (value == true)
				{
					FirmwareStatusMessage = "Ready";
					FirmwareStatusColor = _blackBrush;
				}
				else
				{
					FirmwareStatusMessage = "Not Selected";
					FirmwareStatusColor = _blackBrush;
				}

				OnPropertyChanged(nameof(UpdateFirmware));
			}
		}

		public string FirmwareFileName
		{
			get => _firmwareFileName;
			set
			{
				_firmwareFileName = value;

				if (value != "No File Selected")
				{
					FirmwareStatusMessage = "Firmware Selected";
					FirmwareStatusColor = _blackBrush;
				}
				OnPropertyChanged(nameof(FirmwareFileName));
			}
		}

		public string CsvStatusMessage
		{
			get => _csvStatusMessage;
			set
			{
				_csvStatusMessage = value;
				OnPropertyChanged(nameof(CsvStatusMessage));
			}
		}

		public SolidColorBrush CsvStatusColor
		{
			get => _csvStatusColor;
			set
			{
				_csvStatusColor = value;
				OnPropertyChanged(nameof(CsvStatusColor));
			}
		}

		public bool UpdateCsv
		{
			get => _updateCsv;
			set
			{
				_updateCsv = value;
				if (value == true)
				{
					CsvStatusMessage = "Ready";
					CsvStatusColor = _blackBrush;
				}
				else
				{
					CsvStatusMessage = "Not Selected";
					CsvStatusColor = _blackBrush;
				}

				OnPropertyChanged(nameof(UpdateCsv));
			}
		}

		public string CsvFileName
		{
			get => _csvFileName;
			set
			{
				_csvFileName = value;

				if (value != "No File Selected")
				{
					CsvStatusMessage = "CSV Selected";
					CsvStatusColor = _blackBrush;
				}
				OnPropertyChanged(nameof(CsvFileName));
			}
		}

		public string Port
		{
			get => _port;
			set
			{
				_port = value;
				OnPropertyChanged(nameof(Port));
			}
		}

		// the port the user chooses to update

		public bool Updating
		{
			get => _updating;
			set
			{
				_updating = value;
				OnPropertyChanged(nameof(Updating));
			}
		}

		// set while an update of the LC is running

		private static string _avrdudePath = Path.Combine(Environment.CurrentDirectory, "arduino", "avrdude.exe");
		private static string _avrconfPath = Path.Combine(Environment.CurrentDirectory, "arduino", "avrdude.conf");
		private List<string> _foundPorts;
		private string _firmwareStatusMessage;
		private SolidColorBrush _firmwareStatusColor;
		private bool _updateFirmware;
		private string _firmwareFileName;
		private string _csvStatusMessage;
		private SolidColorBrush _csvStatusColor;
		private bool _updateCsv;
		private string _csvFileName;
		private string _port;
		private bool _updating;
		private SolidColorBrush _blackBrush = new SolidColorBrush(Colors.Black);
		private SolidColorBrush _redBrush = new SolidColorBrush(Colors.Red);
		private SolidColorBrush _greenBrush = new SolidColorBrush(Colors.Green);
		private ConnectWindow _parentWindow;
		private readonly DeviceNotifier _notifier;
		private readonly SettingsData _settings;

		private enum UpdateResult
		{
			Failed,
			Cancelled,
			Succeeded
		}

		// an enum to help determine if the action suceeded fail of we cancel the action

		public LCDUDEWindow(SettingsData settings, string port = null, ConnectWindow connectWindow = null)
		{
			InitializeComponent();
			_parentWindow = connectWindow;
			if (_parentWindow == null)
			{
				_notifier = new DeviceNotifier();
				_notifier.StartInsertUSBHandler();
				_notifier.NotifyUsbAdded_ += OnUsbChange;
				_notifier.StartRemoveUSBHandler();
				_notifier.NotifyUsbRemoved_ += OnUsbChange;
			}
			else
			{
				_parentWindow.Update += GetFoundPorts;
			}

			FoundPorts = new List<string>(ConnectWindow.ConnectedAddresses);

			if (port != null)
			{
				Port = port;
				UpdateCsv = true;
				UpdateFirmware = false;
			}
			else
			{
				UpdateCsv = false;
				UpdateFirmware = true;
			}

			_settings = settings;
		}

		private void OnUsbChange(object sender, EventArgs e)
		{
			Dispatcher.Invoke(async () => await RescanPorts());
		}

		private void GetFoundPorts(object sender, EventArgs e)
		{
			FoundPorts = new List<string>(ConnectWindow.ConnectedAddresses);
			if (!FoundPorts.Contains(Port))
			{
				Port = null;
			}
		}

		private void UpdateButton_Click(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(Port))
			{
				MuiMessageBox.Show("Please Select a Port!", "LC DUDE", MessageBoxButton.OK, MuiMessageBoxImage.Warning);
				return;
			}

			if (UpdateFirmware == false && UpdateCsv == false)
			{
				MuiMessageBox.Show("Please select something to update!", "LC DUDE", MessageBoxButton.OK, MuiMessageBoxImage.Warning);
				return;
			}

			bool updateSuccessful = true;

			// check to see if we have selected files to update with - notify user if not

			if ((UpdateFirmware == true && string.IsNullOrEmpty(FirmwareFileName)))
			{
				FirmwareStatusMessage = "Choose Firmware!";
				FirmwareStatusColor = _redBrush;
				MuiMessageBox.Show("Please Select a Firmware File!", "LC DUDE", MessageBoxButton.OK, MuiMessageBoxImage.Warning);
				return;
			}

			if (UpdateCsv == true && string.IsNullOrEmpty(CsvFileName))
			{
				CsvStatusMessage = "Choose CSV";
				CsvStatusColor = _redBrush;
				MuiMessageBox.Show("Please Select a CSV File!", "LC DUDE", MessageBoxButton.OK, MuiMessageBoxImage.Warning);
				return;
			}

			// Clean UI and set state so we know we are busy

			Updating = true;

			// set the cursor to busy in case the program doesn't update in time

			Cursor = Cursors.Wait;
			Mouse.OverrideCursor = Cursor;

			// if we are updating the firmware try to do that
			if (UpdateFirmware == true)
			{
				UpdateResult ret = FirmwareUpdate();

				switch (ret)
				{
					case (UpdateResult.Succeeded):
						updateSuccessful = true;
						FirmwareStatusMessage = "Firmware update SUCCESSFUL";
						FirmwareStatusColor = _greenBrush;
						break;
					case (UpdateResult.Cancelled):
						updateSuccessful = false;
						FirmwareStatusMessage = "Firmware update CANCELLED";
						FirmwareStatusColor = _blackBrush;
						break;
					case (UpdateResult.Failed):
						updateSuccessful = false;
						FirmwareStatusMessage = "Firmware update FAILED";
						FirmwareStatusColor = _redBrush;
						break;
				}
			}

			// if we are updating the csv try to do that

			// only attempt to update if firmware update was successful

			if (UpdateCsv && updateSuccessful)
			{
				UpdateResult ret = CsvUpdate();

				switch (ret)
				{
					case (UpdateResult.Succeeded):
						updateSuccessful = true;
						CsvStatusMessage = "Csv update SUCCESSFUL";
						CsvStatusColor = _greenBrush;
						break;
					case (UpdateResult.Cancelled):
						updateSuccessful = false;
						CsvStatusMessage = "Csv update CANCELLED";
						CsvStatusColor = _blackBrush;
						break;
					case (UpdateResult.Failed):
						updateSuccessful = false;
						CsvStatusMessage = "Csv update FAILED";
						CsvStatusColor = _redBrush;
						break;
				}
			}

			// done updating - clean up ui

			Updating = false;
			Cursor = Cursors.Arrow;
			Mouse.OverrideCursor = Cursor;
		}

		// the big damn function to update the firmware

		private UpdateResult FirmwareUpdate()
		{
			FirmwareStatusMessage = "Updating firmware...";
			FirmwareStatusColor = _blackBrush;

			// notify the user and allow them to cancel

			if (MuiMessageBox.Show("Write new firmware to Laser Controller?\n\nAre you sure?", MuiMessageBoxPreset.Confirmation) != MessageBoxResult.Yes)
			{
				return UpdateResult.Cancelled;
			}

			// create the process to call the command line

			Logger.Log(LogType.Firmware, "Firmware start");
			var p = new Process();

			// For Ethernet, port is the ip address
			string avrdudePort = Port.Contains("COM") ? Port : $"net:{Port}:63030";

			// a quote would end the quoted arguments of the command line
			if (avrdudePort.Contains("\"") || FirmwareFileName.Contains("\""))
			{
				Logger.Log(LogType.Firmware, "Firmware update FAILED - invalid characters in port or file name", true);
				return UpdateResult.Failed;
			}

			// this sets up the command for the CLI

			var cmd = "/C " +
				$"\"\"{_avrdudePath}\" " +
				$"\"-C{_avrconfPath}\" "+
				$"-v -V -patmega2560 -cwiring \"-P{avrdudePort}\" -b115200 -D \"-Uflash:w:{FirmwareFileName}:i\"\"";

			// this is all the info needed for running the CLI

			var psi = new ProcessStartInfo
			{
				UseShellExecute = false,
				WindowStyle = ProcessWindowStyle.Hidden,
				RedirectStandardOutput = true, // track output of functions
				RedirectStandardError = true,
				FileName = "cmd.exe",
				CreateNoWindow = true,
				Arguments = cmd, // the actual command for the process
			};

			// if we have chosen an ethernet port, set it up to accept the firmware update

			if (!Port.Contains("COM"))
			{
				ushort firmPort = 45965;
				var arduino = new ArduinoController(this, 1000);
				arduino.Connect(Port);
				var msg = new CommandMessenger.AsciiOutputCommand((int)Command.oStartFirmUpdate, (int)Command.iError, 1000);
				msg.AddArgument(firmPort);

				if (arduino.GetCmdMsg().SendCommand(msg).ReadInt16Arg() != 0)
				{
					arduino.Disconnect();
					return UpdateResult.Failed;
				}
				arduino.Disconnect();
			}

			string output = "AVRDude output:";

			// notify the window that we have received output from the CLI

			p.ErrorDataReceived += (sender, e) =>
			{
				output += "\n" + e.Data;
			};

			Logger.Log(LogType.Firmware, $"Update Arguments: \n\t{psi.Arguments}");

			// run the CLI

			p.StartInfo = psi;
			p.Start();
			p.BeginErrorReadLine();

			// See if it timed out

			if (!p.WaitForExit(30000))
			{
				Logger.Log(LogType.Firmware, output, true);
				MuiMessageBox.Show("Firmware Update Timed out", MuiMessageBoxPreset.Error);

				return UpdateResult.Failed;
			}
			// The timed wait does not wait for the stderr handler; this one does.
			p.WaitForExit();

			// Parse for success

			int bytesToWrite = 0;
			int bytesWritten = -1;

			try
			{
				// parse the output to determine if we were successful

				string[] splitOut = output.Split('\n');
				string line1 = splitOut.Where(l => l.Contains("writing flash")).First();
				int countStart = line1.IndexOf('(');
				int countEnd = line1.IndexOf('b');
				bytesToWrite = int.Parse(line1.Substring(countStart + 1, countEnd - countStart - 2));

				string line2 = splitOut.Where(l => l.Contains("bytes of flash written")).First();
				countStart = line2.IndexOf(':');
				countEnd = line2.IndexOf('b');
				bytesWritten = int.Parse(line2.Substring(countStart + 2, countEnd - countStart - 3));
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.Firmware, "Firmware Update Timed out! Logging output below", true);
				Logger.LogException(LogType.Firmware, ex);
				Logger.Log(LogType.Firmware, output, true);
				MuiMessageBox.Show("Firmware Update Timed out", MuiMessageBoxPreset.Error);
				return UpdateResult.Failed;
			}

			// report success or failure

			Logger.Log(LogType.Firmware, output);
			if (bytesWritten == bytesToWrite && output.Contains("avrdude.exe done.  Thank you.") && !Regex.Match(output, @"avrdude\.exe:.*(read|write) error:").Success)
			{
				MuiMessageBox.Show("Firmware was written successfully.", "Fabrikam Photonics", MessageBoxButton.OK, MuiMessageBoxImage.Information);
				return UpdateResult.Succeeded;
			}
			else
			{
				FirmwareStatusMessage = "Firmware update FAILED";
				FirmwareStatusColor = _redBrush;
				return UpdateResult.Failed;
			}
		}

		private UpdateResult CsvUpdate()
		{
			LaserError err = LaserError.Other;

			// intialize the communication with the laser controller

			var Arduino = new ArduinoController(this, 1000);
			Logger.Log(LogType.Firmware, "InitController Begin");

			if (!Arduino.Connect(Port))
			{
				// Throw an Error message if the connection wasn't successful
				Logger.Log(LogType.Firmware, "CSV update FAILED - Failed to connect to the Laser Controller.", true);
				CsvStatusMessage = "CSV update FAILED";
				CsvStatusColor = _redBrush;
				MuiMessageBox.Show("Failed to connect to the Laser Controller.", MuiMessageBoxPreset.Error);
				Arduino.Disconnect();
				return UpdateResult.Failed;
			}

			// Get and check the firmware
			uint firmVersion = Arduino.GetVersion();
			if (!Globals.CompatibleFirmware.Contains(firmVersion >> 16))
			{
				Logger.Log(LogType.Firmware, $"CSV update FAILED - Incompatible Firmware of {firmVersion} ({Globals.GetReadableFirmware(firmVersion)})", true);
				CsvStatusMessage = "CSV update FAILED";
				CsvStatusColor = _redBrush;
				MuiMessageBox.Show("Incompatible Firmware on the Laser Controller.", MuiMessageBoxPreset.Error);
				Arduino.Disconnect();
				return UpdateResult.Failed;
			}

			// Get the serial number
			int serialNum = Arduino.GetSerialNum();

			Logger.Log(LogType.Firmware, $"Firmware version = {Globals.GetReadableFirmware(firmVersion)}, SerialNum = {serialNum}");

			if (serialNum > 0) // This instrument doesn't have a serial number in the Laser Controller vrsion < 7.x.x
			{
				GState gState;
				try
				{
					gState = Arduino.GetGlobalState(true);
				}
				catch
				{
					Logger.Log(LogType.Firmware, "CSV update FAILED - Failed to execute GetGlobalState.", true);
					CsvStatusMessage = "CSV update FAILED";
					CsvStatusColor = _redBrush;
					MuiMessageBox.Show("GetGlobalState command failed.", MuiMessageBoxPreset.Error);
					Arduino.Disconnect();
					return UpdateResult.Failed;
				}
				if (gState.IsLaserOn)
				{
					MuiMessageBox.Show("The laser is currently enabled.  Cannot proceed.", MuiMessageBoxPreset.Error);
					Logger.Log(LogType.Firmware, "CSV update FAILED - The laser is currently enabled.", true);
					CsvStatusMessage = "CSV update FAILED";
					CsvStatusColor = _redBrush;
					MuiMessageBox.Show("The laser is currently enabled.", MuiMessageBoxPreset.Error);
					Arduino.Disconnect();
					return UpdateResult.Failed;
				}
			}

			// If we haven't returned yet, we should be good to go
			try
			{
				var data = new Data(Arduino);

				// Check if configuration is already saved in instrument
				err = data.VerifyCRC(CsvFileName);
				if (err == LaserError.OK)  // Verify CRC succeeded, configuration data already saved
				{
					MessageBoxResult r = MuiMessageBox.Show("The configuration file matches the Laser Controller configuration.\nWriting configuration to the Laser Controller is not necessary.\nWould you like to proceed anyway?", "Fabrikam Photonics", MessageBoxButton.YesNoCancel, MuiMessageBoxImage.Information);

					if (HandleCsvConfirm(Arduino, firmVersion, r, ref err) == UpdateResult.Cancelled)
					{
						return UpdateResult.Cancelled;
					}
				}
				else if (err == LaserError.NeedInit)  // Verify CRC failed, need to write configuration to instrument.
				{
					MessageBoxResult r = MuiMessageBox.Show("Write new configuration data to Laser Controller?\n\nAre you sure?", MuiMessageBoxPreset.Confirmation);

					// Continue or cancel after confirmation
					if (HandleCsvConfirm(Arduino, firmVersion, r, ref err) == UpdateResult.Cancelled)
					{
						return UpdateResult.Cancelled;
					}
				}
				else
				{
					Logger.Log(LogType.Firmware, $"CSV update FAILED - Verify CRC produces a laser error of {err}", true);
					CsvStatusMessage = "CSV update FAILED";
					CsvStatusColor = _redBrush;
					MuiMessageBox.Show($"Unexpected Error Encountered! \n{err}", MuiMessageBoxPreset.Error);
					Arduino.Disconnect();
					return UpdateResult.Failed;
				}
				// END Writing to Laser Controller
			}
			catch (Exception ex)
			{
				Logger.LogException(LogType.Firmware, ex, "Exception thrown while Updating CSV");
				err = LaserError.Other;
				MuiMessageBox.Show("Failed to initialize the Laser Controller."
					+ Environment.NewLine + ex.TargetSite + ": " + Environment.NewLine + ex.GetType() + ": " + Environment.NewLine + ex.Message, MuiMessageBoxPreset.Error);
			}
			Arduino.Disconnect();
			if (err == LaserError.OK)
			{
				MuiMessageBox.Show("Laser Controller has been initialized successfully.", MuiMessageBoxPreset.Acknowledge);
				return UpdateResult.Succeeded;
			}
			else // Something went wrong while initializing
			{
				MuiMessageBox.Show("Failed to initialize the Laser Controller." + Environment.NewLine + FullLaserError.GetErrorStr(err), MuiMessageBoxPreset.Error);
				return UpdateResult.Failed;
			}
		}

		// called when when user response to the CSV configuration warning

		private UpdateResult HandleCsvConfirm(ArduinoController Arduino, uint FirmVersion, MessageBoxResult r, ref LaserError ErrVal)
		{
			if (r == MessageBoxResult.Yes)
			{
				// Write configuration data to instrument
				DataWriter writer = new DataWriter(Arduino, FirmVersion, CsvFileName);
				ErrVal = writer.WriteToArduino();
				return UpdateResult.Succeeded;
			}
			else // We are going to cancel
			{
				Logger.Log(LogType.Firmware, "CSV update CANCELLED", true);
				CsvStatusMessage = "CSV update CANCELLED";
				CsvStatusColor = _blackBrush;
				Arduino.Disconnect();
				return UpdateResult.Cancelled;
			}
		}

		// force a rescan of the ports to bring up new ones, or show that disconnected ones are no longer available

		private async Task RescanPorts()
		{
			ConnectWindow.ConnectedAddresses.Clear();

			// if there is no parent window of LC DUDE - scan the ports

			if (_parentWindow == null)
			{
				var window = new ConnectWindow(new List<List<string>>(), System.Net.IPAddress.Any, _settings);
				await window.Scan();
				window.Close();
			}
			else
			{
				// otherwise, clear the windows controlled ports and rescan

				_parentWindow.FoundControllers.Clear();
				await _parentWindow.Scan();
			}

			// set the ports

			FoundPorts = new List<string>(ConnectWindow.ConnectedAddresses);

			if (!FoundPorts.Contains(Port))
			{
				Port = null;
			}
		}

		// on click of the refresh button

		private async void RefreshButton_Click(object sender, RoutedEventArgs e)
		{
			await RescanPorts();
		}

		// DO NOT EDIT BELOW THIS LINE - these are for updating the display of certain things on the GUI
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
