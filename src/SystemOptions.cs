/*
 * Tracks whether a USB storage root is present and exposes that state for data binding. InitAsync
 * reads the current state once through FileHandler.GetUSBRootAsync. When a dispatcher is given, it
 * also starts a device watcher whose add, update and remove events each queue a fresh state check
 * on that dispatcher at low priority. UsbRoot is static, so every instance shares the last path
 * read. CheckRestored is a static guard that throws unless the protected static restore flag has
 * been set.
 */
using MetroLog;
using System;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.UI.Core;

namespace Utilities
{
    public class SystemOptions : System.ComponentModel.INotifyPropertyChanged
    {
        public static string UsbRoot { get; private set; } = "";

        DeviceWatcher usbDeviceWatcher = null;
        private TypedEventHandler<DeviceWatcher, DeviceInformation> usbHandlerAdded = null;
        private TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> usbHandlerUpdated = null;
        private TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> usbHandlerRemoved = null;
        private TypedEventHandler<DeviceWatcher, object> usbHandlerEnumCompleted = null;
        private TypedEventHandler<DeviceWatcher, object> usbHandlerStopped = null;

        public event EventHandler UsbPresenceChanged;

        private bool usb = false;
        /// <summary>
        /// Notifications fire only on a real change, and both properties are notified because they
        /// derive from the same field. For example, going from false to true raises two
        /// PropertyChanged events and one UsbPresenceChanged, while setting true again raises
        /// nothing.
        /// </summary>
        public bool UsbAvailable { get { return usb; } private set { if (usb != value) { usb = value; Notify("UsbAvailable"); Notify("UsbNotAvailable"); UsbPresenceChanged?.Invoke(this, new EventArgs()); } } }
        public bool UsbNotAvailable { get { return !usb; } }

        private static MetroLog.ILogger Log = LogManagerFactory.DefaultLogManager.GetLogger<SystemOptions>();
        protected static bool backup_restored = false;

        /// <summary>
        /// Errors from the first check or from watcher setup are logged and swallowed, so the
        /// returned task does not fault. With a null dispatcher the state is checked once and no
        /// watcher is started.
        /// </summary>
        public virtual async Task InitAsync(CoreDispatcher dispatcher, bool startup)
        {
            try
            {
                Log.Info("usb watcher");
                await UpdateUsbState();
                if(dispatcher != null)
                    StartUsbWatcher(dispatcher);
            }
            catch (Exception ex)
            {
                Log.Warn("Error watching USB", ex);
            }
        }

        public async Task UpdateUsbState()
        {
            Log.Info("Updating usb drive status");
            // A null folder means no drive, so UsbRoot falls back to an empty string and
            // UsbAvailable to false.
            var folder = await FileHandler.GetUSBRootAsync();
            UsbRoot = folder?.Path ?? "";

            UsbAvailable = folder != null;
        }

        private void StartUsbWatcher(CoreDispatcher dispatcher)
        {
            Log.Info("Creating usb watcher");
            // Watcher events arrive on background threads, so each handler posts UpdateUsbState
            // through the dispatcher and the property notifications are raised on the dispatcher's
            // thread.
            usbDeviceWatcher = DeviceInformation.CreateWatcher(DeviceClass.PortableStorageDevice);

            usbHandlerAdded = async (DeviceWatcher watcher, DeviceInformation deviceInfo) =>
            {
                await dispatcher.RunAsync(CoreDispatcherPriority.Low, async () => await UpdateUsbState());
            };
            usbDeviceWatcher.Added += usbHandlerAdded;

            usbHandlerUpdated = async (DeviceWatcher watcher, DeviceInformationUpdate deviceInfoUpdate) =>
            {
                await dispatcher.RunAsync(CoreDispatcherPriority.Low, async () => await UpdateUsbState());
            };
            usbDeviceWatcher.Updated += usbHandlerUpdated;

            usbHandlerRemoved = async (DeviceWatcher watcher, DeviceInformationUpdate deviceInfoUpdate) =>
            {
                // The cache is cleared immediately on the watcher's thread, before the queued
                // state recheck runs.
                BackgroundFileProcessor.ClearOutFolderCache();
                await dispatcher.RunAsync(CoreDispatcherPriority.Low, async () => await UpdateUsbState());
            };
            usbDeviceWatcher.Removed += usbHandlerRemoved;

            usbHandlerEnumCompleted = async (DeviceWatcher watcher, object obj) =>
            {
                await dispatcher.RunAsync(CoreDispatcherPriority.Low, () => { });
            };
            usbDeviceWatcher.EnumerationCompleted += usbHandlerEnumCompleted;

            usbHandlerStopped = async (DeviceWatcher watcher, object obj) =>
            {
                await dispatcher.RunAsync(CoreDispatcherPriority.Low, () => { });
            };
            usbDeviceWatcher.Stopped += usbHandlerStopped;

            Log.Info("starting watcher");
            usbDeviceWatcher.Start();
        }

        public static void CheckRestored(string who)
        {
            // Throws for any caller while the flag is false; who appears only in the warning log.
            if (!backup_restored)
            {
                SystemOptions.Log.Warn("Nope " + who);
                throw new Exception("no touchy!");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected void Notify(string prop)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
        }
    }
}
