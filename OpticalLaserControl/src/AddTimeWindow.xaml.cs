/*
 * Builds a dialog that wraps each laser controller with new enough firmware in an
 * AddTimeController for display, and records whether any older laser was skipped. Text input is
 * limited to digits, each row's Add button adds time to its own controller, and OK closes the
 * dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OpticalLaserControl
{
    /// <summary>
    /// Interaction logic for AddTimeWindow.xaml
    /// </summary>
    public partial class AddTimeWindow : Window
    {
        private ObservableCollection<AddTimeController> _controllers;
        public ObservableCollection<AddTimeController> Controllers
        {
            get
            {
                return _controllers;
            }

            set
            {
                _controllers = value;
            }
        }

        /// <summary>
        /// Becomes true if at least one laser fails the firmware check, so callers can warn after
        /// construction.
        /// </summary>
        public bool FoundOldLasers { get; set; }

        public AddTimeWindow(List<LaserController> laserControllers)
        {
            FoundOldLasers = false;
            Controllers = new ObservableCollection<AddTimeController>();

            // Create custom addtimecontroller from laser controllers
            foreach (var laserCont in laserControllers)
            {
                // If reading firmware or wrapping the controller throws NotSupportedException,
                // that laser is logged and neither listed nor counted as old.
                try
                {
                    uint firmware = laserCont.FirmwareVersion;
                    // Only the top 16 bits of FirmwareVersion are compared, so any version whose
                    // high half is at least 0x0501 (5.1) qualifies regardless of the low half.
                    if ((firmware >> 16) >= 0x0501u)
                    {
                        Controllers.Add(new AddTimeController(laserCont));
                    }
                    else
                    {
                        FoundOldLasers = true;
                    }
                }
                catch (NotSupportedException ex)
                {
                    Logger.LogException(LogType.Connection, ex, null);
                    continue;
                }
            }

            // Runs after the loop, so the collection is already filled when the XAML loads.
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void PreviewTextInputHours(object sender, TextCompositionEventArgs e)
        {
            // Any run of non-digits matches, so handling the event blocks it: "5" passes, "a" is
            // rejected.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// The button's DataContext is its row's AddTimeController, so only that laser gets time
        /// added.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            ((sender as Button).DataContext as AddTimeController).AddTime();
        }
    }
}
