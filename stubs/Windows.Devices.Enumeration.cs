// Stand-in for the Windows Runtime's Windows.Devices.Enumeration: the watcher of portable storage
// devices watches the removable-devices folder (see KnownFolders), where each subfolder is one
// attached drive: one that appears raises Added, one that goes away raises Removed.
using System.IO;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass { PortableStorageDevice }

    public class DeviceInformation
    {
        public static DeviceWatcher CreateWatcher(DeviceClass deviceClass) => new DeviceWatcher();
    }

    public class DeviceInformationUpdate
    {
    }

    public class DeviceWatcher
    {
        FileSystemWatcher watcher;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public void Start()
        {
            watcher = new FileSystemWatcher(KnownFolders.RemovableDevices.real) { NotifyFilter = NotifyFilters.DirectoryName };
            watcher.Created += (_, __) => Added?.Invoke(this, new DeviceInformation());
            watcher.Renamed += (_, __) => Updated?.Invoke(this, new DeviceInformationUpdate());
            watcher.Deleted += (_, __) => Removed?.Invoke(this, new DeviceInformationUpdate());
            watcher.Error += (_, __) => Stopped?.Invoke(this, null);
            watcher.EnableRaisingEvents = true;
            EnumerationCompleted?.Invoke(this, null);
        }
    }
}
