// Stand-in for the Windows.Devices.Enumeration members the library calls: a watcher that reports
// the plugged interfaces of simulated chips whose vendor and product id match its selector.
using System.Threading.Tasks;
using Windows.Foundation;
using StandIn;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public static DeviceWatcher CreateWatcher(string aqsFilter)
        {
            return new DeviceWatcher(aqsFilter);
        }
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public sealed class DeviceWatcher
    {
        internal DeviceWatcher(string selector)
        {
            Selector = selector;
        }

        internal string Selector { get; }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        /// <summary>
        /// Reports each plugged interface that matches, then each one plugged or unplugged later.
        /// </summary>
        public void Start()
        {
            UsbBus.Watch(this);
        }

        public void Stop()
        {
            UsbBus.Unwatch(this);
        }

        internal void RaiseAdded(string id)
        {
            Task.Run(() => Added?.Invoke(this, new DeviceInformation(id)));
        }

        internal void RaiseRemoved(string id)
        {
            Task.Run(() => Removed?.Invoke(this, new DeviceInformationUpdate(id)));
        }
    }
}
