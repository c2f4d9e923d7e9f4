/*
 * Tracks a set of USB devices, builds a driver object for each, and answers lookups and open
 * requests against that shared set. Every listed vendor/product ID pair gets its own
 * DeviceWatcher. When a device is added, it is opened as a UsbDevice and its chip type is chosen
 * from the bcdDevice revision. A typed device object is then put in a static list, and its string
 * descriptors are filled in. Removals close the device if open and drop it from the list. Lookups
 * and open calls scan the same list under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Devices.Enumeration;
using Windows.Devices.Usb;
using Windows.Storage.Streams;
using Windows.UI.Core;
using CALVOLOR.D2xx.WinRT.Device;
using CALVOLOR.D2xx.WinRT.Device.FT232H;
using CALVOLOR.D2xx.WinRT.Device.FT245R;
using CALVOLOR.D2xx.WinRT.Device.FT2232H;
using CALVOLOR.D2xx.WinRT.Device.FT4232H;
using CALVOLOR.D2xx.WinRT.USB;
using CALVOLOR.D2xx.WinRT.Device.FTXSeries;
using CALVOLOR.D2xx.WinRT.Device.FT2232D;
using CALVOLOR.D2xx.WinRT.Device.FT232R;
using CALVOLOR.D2xx.WinRT.Device.FT232AM;
using CALVOLOR.D2xx.WinRT.Device.FT232BM;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices.WindowsRuntime;

namespace CALVOLOR.D2xx.WinRT
{
    internal sealed class FTManagerImpl : IFTManagerClass
    {
        /// <summary>
        /// Product IDs watched by default; each is paired with the vendor ID constant in the
        /// initial watcher list below.
        /// </summary>
        private enum CALVOLOR_DEVICE_PIDS : uint
        {
            FT_PID_6001 = 0x6001,

            FT_PID_6010 = 0x6010,

            FT_PID_6011 = 0x6011,

            FT_PID_6014 = 0x6014,

            FT_PID_6015 = 0x6015,
        }

        /// <summary>
        /// Contains the bcdDevice value of the device descriptor for each CALVOLOR device type.
        /// </summary>
        private enum FT_BCD_REVISION : uint
        {
            /// <summary>
            /// FT232AM devices
            /// </summary>
            FT232AM = 0x0200,

            /// <summary>
            /// FT232BM devices
            /// </summary>
            FT232BM = 0x0400,

            /// <summary>
            /// FT2232 devices
            /// </summary>
            FT2232D = 0x0500,

            /// <summary>
            /// FT232R and FT245R devices
            /// </summary>
            FT232R = 0x0600,

            /// <summary>
            /// FT2232H devices
            /// </summary>
            FT2232H = 0x0700,

            /// <summary>
            /// FT4232H devices
            /// </summary>
            FT4232H = 0x0800,

            /// <summary>
            /// FT232H devices
            /// </summary>
            FT232H = 0x0900,

            /// <summary>
            /// FTX series devices
            /// </summary>
            FTXSeries = 0x1000,
        };

        private const uint CALVOLOR_VID = 0x0403;
        /// <summary>
        /// Static, so every FTManagerImpl instance shares one device list; all reads and writes of
        /// it go through syncLock.
        /// </summary>
        private static readonly List<CALVOLOR.D2xx.WinRT.Device.IFTDevice> CalvolorDeviceList = new List<Device.IFTDevice>();

        private static readonly object syncLock = new object();

        /// <summary>
        /// Pairs a vendor ID and product ID with the watcher created for them; equality compares
        /// only the two IDs, so the watcher takes no part in lookups.
        /// </summary>
        private class VendorIdProductId : IEquatable<VendorIdProductId>
        {
            public VendorIdProductId(uint vid, uint pid)
            {
                VendorId = vid;
                ProductId = pid;
                FtWatcher = null;
            }

            public uint VendorId { get; private set; }
            public uint ProductId { get; private set; }
            public DeviceWatcher FtWatcher { get; set; }
            public bool Equals(VendorIdProductId other)
            {
                return (other.VendorId == VendorId) && (other.ProductId == ProductId);
            }
        }

        /// <summary>
        /// Static registry of the ID pairs to watch; entries start with a null watcher, which marks
        /// them as not yet started.
        /// </summary>
        private static List<VendorIdProductId> listDeviceWatchers = new List<VendorIdProductId>()
        {
            new VendorIdProductId(CALVOLOR_VID, (uint)CALVOLOR_DEVICE_PIDS.FT_PID_6001),
            new VendorIdProductId(CALVOLOR_VID, (uint)CALVOLOR_DEVICE_PIDS.FT_PID_6010),
            new VendorIdProductId(CALVOLOR_VID, (uint)CALVOLOR_DEVICE_PIDS.FT_PID_6011),
            new VendorIdProductId(CALVOLOR_VID, (uint)CALVOLOR_DEVICE_PIDS.FT_PID_6014),
            new VendorIdProductId(CALVOLOR_VID, (uint)CALVOLOR_DEVICE_PIDS.FT_PID_6015)
        };

        public FTManagerImpl()
        {
            // Only entries still lacking a watcher are handled, so a second instance starts
            // watchers just for pairs added through AddVIDPID since the last construction. Each
            // watcher's events go to the instance that started it.
            foreach(var i in listDeviceWatchers.Where(i => i.FtWatcher == null))
            {
                GenerateFtWatcher(i);
                StartWatcher(i.FtWatcher);
            }
        }
        
        private static void GenerateFtWatcher(VendorIdProductId vidpid)
        {
            // The returned value is an AQS selector string matching USB devices with this vendor
            // and product ID, which CreateWatcher then uses as its filter.
            string guid = UsbDevice.GetDeviceSelector(vidpid.VendorId, vidpid.ProductId);
            vidpid.FtWatcher = DeviceInformation.CreateWatcher(guid);
        }

        private void StartWatcher(DeviceWatcher ftWatcher)
        {

            if(ftWatcher == null)
            {
                return;
            }

            // Handlers are attached before Start because the watcher reports already-connected
            // devices through Added as soon as it starts, and those events would otherwise be
            // lost.
            ftWatcher.Added += OnDeviceAdded;

            ftWatcher.Removed += OnDeviceRemoved;

            ftWatcher.Start();
        }

        private void StopWatcher(DeviceWatcher ftWatcher)
        {
            ftWatcher.Stop();
        }

        private void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate deviceInformationUpdate)
        {
            DeviceRemoved(deviceInformationUpdate);
        }

        private void DeviceRemoved(DeviceInformationUpdate deviceInformationUpdate)
        {
            // The watcher's update Id is the same device interface Id stored as DeviceId when the
            // device was added, which is how the list entry is found; an unknown Id is ignored.
            IFTDevice d = FindDeviceInList(deviceInformationUpdate.Id);
            if(d == null)
            {
                return;
            }
            else
            {
                // An open device is closed before it leaves the list, so no handle outlives its
                // list entry.
                if(d.IsOpen)
                {
                    d.Close();
                }
                RemoveDeviceFromList(d);
            }
        }

        private async void OnDeviceAdded(DeviceWatcher sender, DeviceInformation deviceInformation)
        {
            // The work is moved onto a thread-pool thread because DeviceAdded blocks while waiting
            // for the open. The handler is async void, so its result is discarded.
            await Task.Run(async () => await DeviceAdded(deviceInformation));
        }

        private async Task<bool> DeviceAdded(DeviceInformation deviceInformation)
        {
            try
            {
                // Watchers can report the same device Id more than once; a device already in the
                // list is not opened again.
                if(FindDeviceInList(deviceInformation.Id) != null)
                {
                    return false;
                }

                Task<UsbDevice> t = null;
                
                // FromIdAsync is started on the main view's dispatcher. Awaiting RunAsync ensures
                // the lambda has run, so t is assigned before Wait is called below.
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.High, ()=> t = UsbDevice.FromIdAsync(deviceInformation.Id).AsTask());

                // Blocks this worker thread for up to 10000 ms; on timeout the device is dropped
                // and the method returns false, so a slow open makes the device never appear in
                // the list, and the UsbDevice it gives later is disposed.
                bool result = t.Wait((int)10000);

                if(!result)
                {
                    // OnlyOnRanToCompletion keeps the continuation from running when the late open
                    // faults or is canceled, where reading Result would throw.
                    t.ContinueWith(late => late.Result?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                    return false;
                }

                UsbDevice dev = t.Result;

                // FromIdAsync gives null when the device cannot be opened, for example when access
                // is not granted.
                if(dev == null)
                {
                    return false;
                }

                // One ControlRequest wraps the UsbDevice and is shared by the device object and
                // the descriptor reads that follow.
                ControlRequest control = new ControlRequest(dev);
                string interfaceIdentifier = "";

                FTDeviceInfoNode node = new FTDeviceInfoNode()
                {
                    DeviceId = deviceInformation.Id
                };

                // bcdDevice values that match no enum member fall through to the default case. For
                // example, 0x0600 reaches the FT232R case and is then split further by IsFT232R.
                var devRev = (FT_BCD_REVISION)dev.DeviceDescriptor.BcdDeviceRevision;
                CALVOLOR.D2xx.WinRT.Device.FTDevice device;
                switch (devRev)
                {
                    case FT_BCD_REVISION.FT232AM:
                        node.DeviceType = ChipType.FT232AM;
                        device = new CALVOLOR.D2xx.WinRT.Device.FT232AM.FT232AM(node, dev, control);
                        AddDeviceToList(device);
                        break;
                    case FT_BCD_REVISION.FT232BM:
                        node.DeviceType = ChipType.FT232BM;
                        device = new CALVOLOR.D2xx.WinRT.Device.FT232BM.FT232BM(node, dev, control);
                        AddDeviceToList(device);
                        break;
                    case FT_BCD_REVISION.FT2232D:
                        // The zero-based interface number gives the channel letter, and the device
                        // gets a one-based index. Interface 1 gives " B" and index 2.
                        int I = (int)dev.DefaultInterface.InterfaceNumber;
                        char channel = (char)('A' + I);
                        interfaceIdentifier = " " + channel;
                        I++;
                        node.DeviceType = ChipType.FT2232D;
                        device = new CALVOLOR.D2xx.WinRT.Device.FT2232D.FT2232D(node, dev, control, I);
                        AddDeviceToList(device);
                        break;
                    case FT_BCD_REVISION.FT232R:
                        // The FT232R and FT245R share one bcdDevice value, so an EEPROM read is
                        // needed to tell them apart.
                        if (await IsFT232R(control))
                        {
                            node.DeviceType = ChipType.FT232R;
                            device = new CALVOLOR.D2xx.WinRT.Device.FT232R.FT232R(node, dev, control);
                            AddDeviceToList(device);
                        }
                        else
                        {
                            node.DeviceType = ChipType.FT245R;
                            device = new CALVOLOR.D2xx.WinRT.Device.FT245R.FT245R(node, dev, control);
                            AddDeviceToList(device);
                        }
                        break;
                    case FT_BCD_REVISION.FT2232H:
                        // Same mapping as the FT2232D case, written one-based first. Interface 0
                        // gives index 1 and " A".
                        int I1 = (int)dev.DefaultInterface.InterfaceNumber + 1;
                        char channel1 = (char)('A' + (I1 - 1));
                        interfaceIdentifier = " " + channel1;
                        node.DeviceType = ChipType.FT2232H;
                        device = new CALVOLOR.D2xx.WinRT.Device.FT2232H.FT2232H(node, dev, control, I1);
                        AddDeviceToList(device);
                        break;
                    case FT_BCD_REVISION.FT4232H:
                        int I2 = (int)dev.DefaultInterface.InterfaceNumber + 1;
                        char channel2 = (char)('A' + (I2 - 1));
                        interfaceIdentifier = " " + channel2;
                        node.DeviceType = ChipType.FT4232H;
                        device = new CALVOLOR.D2xx.WinRT.Device.FT4232H.FT4232H(node, dev, control, I2);
                        AddDeviceToList(device);
                        break;
                    case FT_BCD_REVISION.FT232H:
                        node.DeviceType = ChipType.FT232H;
                        device = new CALVOLOR.D2xx.WinRT.Device.FT232H.FT232H(node, dev, control);
                        AddDeviceToList(device);
                        break;
                    case FT_BCD_REVISION.FTXSeries:
                        node.DeviceType = ChipType.FTXSeries;
                        device = new CALVOLOR.D2xx.WinRT.Device.FTXSeries.FTXSeries(node, dev, control);
                        AddDeviceToList(device);
                        break;
                    // An unknown bcdDevice revision is not listed and the opened UsbDevice is
                    // disposed.
                    default:
                        dev.Dispose();
                        return false;
                }

                // The device is already in the list at this point, so GetDeviceList can briefly
                // return its node before the strings are set. An exception here is caught below
                // and gives false while the device stays listed.
                await GetStringDescriptors(control, device, node, interfaceIdentifier);

                return true;
            }
            catch
            {
                // Any exception during detection, the dispatcher call or descriptor reads ends the
                // add with false and no rethrow.
                return false;
            }
        }

        /// <summary>
        /// Fills the node's manufacturer, serial number and description from the USB string
        /// descriptors, then appends the channel suffix so each channel of a multi-channel chip
        /// gets distinct strings.
        /// </summary>
        private async Task GetStringDescriptors(ControlRequest controlRequest, FTDevice device, FTDeviceInfoNode node, string interfaceIdentifier)
        {
            if (node == null) throw new ArgumentNullException("node");

            // The device's EEPROM check runs before the descriptor is read.
            await device.CheckDeviceEeprom();

            uint manufacturerIndex = 0;
            uint descriptionIndex = 0;
            uint serialNumberIndex = 0;
            IBuffer buffer = await controlRequest.GetDeviceDescriptor();

            byte[] b = buffer.ToArray();
            // Per the USB standard device descriptor layout, bytes 14, 15 and 16 are
            // iManufacturer, iProduct and iSerialNumber. Index 0 means the device has no such
            // string, which is why each read below is skipped on zero.
            manufacturerIndex = b[14];
            descriptionIndex = b[15];
            serialNumberIndex = b[16];

            if (manufacturerIndex != 0)
            {
                node.Manufacturer = await controlRequest.GetStringDescriptor(manufacturerIndex);
            }

            if (serialNumberIndex != 0)
            {
                node.SerialNumber = await controlRequest.GetStringDescriptor(serialNumberIndex);
            }

            if (descriptionIndex != 0)
            {
                node.Description = await controlRequest.GetStringDescriptor(descriptionIndex);
            }

            // The suffix is empty except for FT2232D, FT2232H and FT4232H. Serial "1234" on
            // interface 1 becomes "1234 B".
            node.Manufacturer += interfaceIdentifier;
            node.SerialNumber += interfaceIdentifier;
            node.Description += interfaceIdentifier;
        }

        #region Public Method
        /// <summary>
        /// Builds a device information list of the D2XX devices connected to the system.
        /// The list contains information about both unopen and open devices.
        /// </summary>
        /// <returns>Returns a list of IFTDeviceInfoNode.</returns>
        public IList<IFTDeviceInfoNode> GetDeviceList()
        {
            lock (syncLock)
            {
                // Built under the lock so the list cannot change mid-copy; callers get a new list,
                // though it holds the same node objects.
                return CreateDeviceInfoList();
            }
        }
        #endregion

        #region Private Method

        /// <summary>
        /// Must be called with syncLock held; it reads the shared list without locking itself.
        /// </summary>
        private IList<IFTDeviceInfoNode> CreateDeviceInfoList()
        {
            List<IFTDeviceInfoNode> returnList = new List<IFTDeviceInfoNode>();

            foreach (var node in CalvolorDeviceList)
            {
                returnList.Add(node.DeviceInfoNode);
            }

            return returnList;
        }

        private void AddDeviceToList(IFTDevice ftDevice)
        {
            lock (syncLock)
            {
                CalvolorDeviceList.Add(ftDevice);
            }
        }

        private void RemoveDeviceFromList(IFTDevice ftDevice)
        {
            if(ftDevice == null)
            {
                return;
            }

            lock (syncLock)
            {
                CalvolorDeviceList.Remove(ftDevice);
            }
        }

        /// <summary>
        /// Linear scan returning the first entry whose DeviceId equals id exactly, or null. The
        /// lock is held for the whole scan.
        /// </summary>
        private IFTDevice FindDeviceInList(string id)
        {
            lock(syncLock)
            {
                foreach(IFTDevice i in CalvolorDeviceList)
                {
                    if(i.DeviceInfoNode.DeviceId == id)
                    {
                        return i;
                    }
                }
                return null;
            }
        }
        #endregion

        #region Public Method
        /// <summary>
        /// Adds a VID and PID combination to the internal list of devices.
        /// </summary>
        /// <param name="vendorId">Vendor ID of the device</param>
        /// <param name="productId">Product ID of the device</param>
        /// <returns>True if successful</returns>
        public static bool AddVIDPID([In] uint vendorId, [In] uint productId)
        {
            // Zero in either ID is rejected, and so is a pair already registered. A new entry
            // starts with no watcher and is only started by a later constructor call.
            if ((vendorId == 0) || (productId == 0))
            {
                return false;
            }

            try
            {
                int i = FindVIDPID(vendorId, productId);
                if(i > -1)
                {
                    return false;
                }

                VendorIdProductId vidpid = new VendorIdProductId(vendorId, productId);
                listDeviceWatchers.Add(vidpid);

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static int FindVIDPID(uint vendorId, uint productId)
        {
            // A temporary pair is built only to reuse the ID-only Equals; the result is the list
            // index, or -1 when absent.
            VendorIdProductId vidpid = new VendorIdProductId(vendorId, productId);
            for(int i = 0; i < listDeviceWatchers.Count; i++)
            {
                if(vidpid.Equals(listDeviceWatchers[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Removes a VID and PID combination from the internal list of devices.
        /// </summary>
        /// <param name="vendorId">Vendor ID of the device</param>
        /// <param name="productId">Product ID of the device</param>
        public static bool RemoveVIDPID([In] uint vendorId, [In] uint productId)
        {
            try
            {
                int i = FindVIDPID(vendorId, productId);
                if (i > -1)
                {
                    // Returns what List.Remove reports, which is true here because the entry was
                    // just found.
                    return listDeviceWatchers.Remove(listDeviceWatchers[i]);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Private Method
        private async Task<bool> IsFT232R(ControlRequest control)
        {
            IBuffer buffer = new Windows.Storage.Streams.Buffer(2);
            // READ_EE with index 0 reads a 2-byte word; bit 0 of the low byte set is
            // taken to mean FT245R, clear means FT232R.
            await control.FtVendorRequest(Windows.Devices.Usb.UsbTransferDirection.In, (byte)FTDevice.VENDOR_REQUEST.READ_EE, 0x0000, 0x0000, 2, buffer);
            byte[] b = buffer.ToArray();

            // The word read is little-endian, so b[0] holds the low byte tested here.
            if ((b[0] & 0x01) == 0x01)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        #endregion

        #region Public Method
        /// <summary>
        /// Opens the device with the matching Description.
        /// </summary>
        /// <param name="description">Description of the desired device.</param>
        /// <returns>Returns an FTDevice that is connected, or null if the device was not found.</returns>
        public IFTDevice OpenByDescription(string description)
        {
            lock(syncLock)
            {
                // Matches compare with string.Equals, which is ordinal and case-sensitive. A null
                // description therefore matches a node whose Description is null. The first match
                // that is an FTDevice is opened, and matches of other IFTDevice types are skipped.
                foreach (IFTDevice i in CalvolorDeviceList)
                {
                    var node = i.DeviceInfoNode;
                    if (string.Equals(node.Description, description))
                    {
                        if (!(i is FTDevice)) continue;
                        // Open runs while syncLock is held, so add, remove and list calls on other
                        // threads wait until it returns; its return value is passed straight back.
                        return ((FTDevice)i).Open();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Opens the device with the matching serial number.
        /// </summary>
        /// <param name="serialNumber">Serial Number of the desired device.</param>
        /// <returns>Returns an FTDevice that is connected, or null if the device was not found.</returns>
        public IFTDevice OpenBySerialNumber(string serialNumber)
        {
            lock (syncLock)
            {
                // Same scan as OpenByDescription, keyed on the serial number, which carries the
                // channel suffix for multi-channel chips.
                foreach (IFTDevice i in CalvolorDeviceList)
                {
                    var node = i.DeviceInfoNode;
                    if (string.Equals(node.SerialNumber, serialNumber))
                    {
                        if (!(i is FTDevice)) continue;
                        return ((FTDevice)i).Open();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Opens the device with the matching DeviceId
        /// </summary>
        /// <param name="id">DeviceId of the desired device.</param>
        /// <returns>Returns an FTDevice that is connected, or null if the device was not found.</returns>
        public IFTDevice OpenByDeviceID(string id)
        {
            lock (syncLock)
            {
                foreach (IFTDevice i in CalvolorDeviceList)
                {
                    var node = i.DeviceInfoNode;
                    // DeviceId is assumed non-null for every node, which holds for entries made by
                    // DeviceAdded, as it sets DeviceId on creation.
                    if (node.DeviceId.Equals(id))
                    {
                        if (!(i is FTDevice)) continue;
                        return ((FTDevice)i).Open();
                    }
                }
                return null;
            }
        }
        #endregion

        #region Static Method
        /// <summary>
        /// Returns the library version number.
        /// </summary>
        /// <returns>String that contains the version number.</returns>
        public static string GetLibraryVersion()
        {
            string versionString;

            // The assembly-qualified name contains a "Version=a.b.c.d" part, which is where the
            // version text is taken from.
            string fullName = typeof(FTManagerImpl).GetTypeInfo().AssemblyQualifiedName;

            var regex = new Regex(@"Version=(?<version>[0-9.]*)");
            var match = regex.Match(fullName);

            if (match.Success)
            {
                versionString = match.Groups["version"].Value;
            }
            else
            {
                versionString = string.Empty;
            }

            return versionString;
        }
        #endregion
    }
}
