using System;
using System.Management;

namespace OpticalLaserControl
{
    /// <summary>
    /// Raises NotifyUsbAdded_ and NotifyUsbRemoved_ when a USB device arrives or leaves. The events
    /// come from WMI threads, not the UI thread.
    /// </summary>
    public class DeviceNotifier
    {
        public event EventHandler NotifyUsbAdded_;
        public event EventHandler NotifyUsbRemoved_;

        private ManagementEventWatcher _insertWatcher;
        private ManagementEventWatcher _removeWatcher;

        /// <summary>Starts watching for arrivals; later calls do nothing.</summary>
        public void StartInsertUSBHandler()
        {
            if (_insertWatcher == null)
            {
                _insertWatcher = Watch("__InstanceCreationEvent", () => NotifyUsbAdded_?.Invoke(this, EventArgs.Empty));
            }
        }

        /// <summary>Starts watching for removals; later calls do nothing.</summary>
        public void StartRemoveUSBHandler()
        {
            if (_removeWatcher == null)
            {
                _removeWatcher = Watch("__InstanceDeletionEvent", () => NotifyUsbRemoved_?.Invoke(this, EventArgs.Empty));
            }
        }

        private static ManagementEventWatcher Watch(string eventClass, Action raise)
        {
            var watcher = new ManagementEventWatcher(
                "SELECT * FROM " + eventClass + " WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            watcher.EventArrived += (sender, e) => raise();
            watcher.Start();
            return watcher;
        }
    }
}
