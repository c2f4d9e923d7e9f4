/*
 * Checks how the shared Plugged.Manager finds simulated chips on the bus. Each channel becomes an
 * info node with its own strings and chip type, and a device list is a copy taken at call time.
 * Opens by serial, description or device id match whole strings and give a device only while it is
 * closed, and unplugging closes the device and drops its node. The tests also cover the static
 * vendor/product id list that managers created later watch, and the library version string.
 */
using System.Linq;
using System.Threading;
using CALVOLOR.D2xx.WinRT.Device;
using StandIn;
using Xunit;

namespace CALVOLOR.D2xx.WinRT.Tests
{
    [Collection("UsbBus")]
    public class ManagerTests
    {
        private static ChipType TypeOf(Plugged plugged, int channel = 0)
        {
            // The node is cast to FTDeviceInfoNode to reach DeviceType, so the channel must
            // already be listed.
            return ((FTDeviceInfoNode)plugged.Node(plugged.Chip.Channels[channel])).DeviceType;
        }

        [Fact]
        public void DiscoverListsEachChannelWithItsStrings()
        {
            // A 0x0300 chip is expected never to appear, hence listed: false.
            using (var unknown = new Plugged(0x0300, "UNKNOWN", listed: false))
            using (var ft232r = new Plugged(0x0600, "FT232R"))
            using (var ft245r = new Plugged(0x0600, "FT245R", prepare: chip => chip.Memory[0] = 0x0001))
            using (var ft2232h = new Plugged(0x0700, "FT2232H", channels: 2, productId: 0x6010))
            {
                // Channel B's strings, manufacturer included, carry a B suffix, while channel A's
                // serial ends in A.
                var b = ft2232h.Node(ft2232h.Chip.Channels[1]);
                Assert.Equal("Maker B", b.Manufacturer);
                Assert.Equal("Prod FT2232H B", b.Description);
                Assert.Equal("FT2232H B", b.SerialNumber);
                Assert.Equal("FT2232H A", ft2232h.Node(ft2232h.Chip.Channels[0]).SerialNumber);
                Assert.Equal(ChipType.FT2232H, TypeOf(ft2232h, 1));
                Assert.Equal("Maker", ft232r.Node(ft232r.Chip.Channels[0]).Manufacturer);
                Assert.Equal(ChipType.FT232R, TypeOf(ft232r));
                Assert.Equal(ChipType.FT245R, TypeOf(ft245r));
                // The wait gives the manager time to list the unknown chip if it were going to, so
                // the null that follows means something.
                Thread.Sleep(200);
                Assert.Null(unknown.Node(unknown.Chip.Channels[0]));
            }
        }

        [Fact]
        public void GetDeviceListIsASnapshot()
        {
            var before = Plugged.Manager.GetDeviceList();
            using (var plugged = new Plugged(0x0600, "LIST"))
            {
                var node = plugged.Node(plugged.Chip.Channels[0]);
                // The list taken earlier does not gain the new node; only a fresh call shows it.
                Assert.DoesNotContain(node, before);
                Assert.Contains(node, Plugged.Manager.GetDeviceList());
            }
        }

        [Fact]
        public void OpenMatchesExactlyAndOnlyOnce()
        {
            using (var plugged = new Plugged(0x0700, "DUAL", channels: 2, productId: 0x6010))
            {
                // The bare serial matches no channel, since each channel's serial carries an A or
                // B suffix.
                Assert.Null(Plugged.Manager.OpenBySerialNumber("DUAL"));
                var bySerial = Plugged.Manager.OpenBySerialNumber("DUAL A");
                Assert.True(bySerial.IsOpen);
                // Opening a channel that is already open yields null.
                Assert.Null(Plugged.Manager.OpenBySerialNumber("DUAL A"));
                var byDescription = Plugged.Manager.OpenByDescription("Prod DUAL B");
                Assert.Equal("DUAL B", byDescription.DeviceInfoNode.SerialNumber);
                byDescription.Close();
                var byId = Plugged.Manager.OpenByDeviceID(plugged.Chip.Channels[1].Id);
                // After Close, opening the same channel by device id gives back the same device
                // object.
                Assert.Same(byDescription, byId);
                Assert.Null(Plugged.Manager.OpenByDeviceID("USB\\none"));
                Assert.Null(Plugged.Manager.OpenByDescription("Prod DUAL"));
            }
        }

        [Fact]
        public void OpenPassesOverADeviceWhoseStringsAreNotReadYet()
        {
            // Holding the memory keeps the FT232BM's configuration read, and so its strings, waiting.
            using (var plugged = new Plugged(0x0400, "UNREAD", listed: false, prepare: chip => Monitor.Enter(chip.Memory)))
            {
                try
                {
                    // Waits until the node is listed. Both opens must then pass over it while its
                    // strings are still pending.
                    Plugged.WaitFor(() => plugged.Node(plugged.Chip.Channels[0]) != null);
                    Assert.Null(Plugged.Manager.OpenBySerialNumber("UNREAD"));
                    Assert.Null(Plugged.Manager.OpenByDescription("Prod M3W"));
                }
                finally
                {
                    // Releasing in finally lets the held configuration read go on.
                    Monitor.Exit(plugged.Chip.Memory);
                }
            }
        }

        [Fact]
        public void UnplugClosesAnOpenDeviceAndDropsIt()
        {
            // There is no using block, because disposing is the action under test. Afterwards the
            // device and its node both report closed, and the node is gone from the list.
            var plugged = new Plugged(0x0600, "UNPLUG");
            var device = plugged.Open();
            Assert.True(device.IsOpen);
            plugged.Dispose();
            Assert.False(device.IsOpen);
            Assert.False(device.DeviceInfoNode.IsOpen);
            Assert.DoesNotContain(device.DeviceInfoNode, Plugged.Manager.GetDeviceList());
        }

        [Fact]
        public void AddedVidPidIsWatchedByLaterManagers()
        {
            // AddVIDPID refuses vendor 0 and the 0x0403/0x6001 pair, and accepts a new pair.
            Assert.False(FTManager.AddVIDPID(0, 0x6001));
            Assert.False(FTManager.AddVIDPID(0x0403, 0x6001));
            Assert.True(FTManager.AddVIDPID(0x1234, 0x4321));
            try
            {
                var chip = new SimulatedChip(0x1234, 0x4321, 0x0600, "USB\\ADDED", "Maker", "Prod ADDED", "ADDED", 1, 128);
                chip.Memory[0] = 0;
                UsbBus.Plug(chip);
                // This manager is created after the pair is added, so it lists the chip and then
                // drops it on unplug.
                var manager = new FTManager();
                Plugged.WaitFor(() => manager.GetDeviceList().Any(node => node.Description == "Prod ADDED"));
                UsbBus.Unplug(chip);
                Plugged.WaitFor(() => manager.GetDeviceList().All(node => node.DeviceId != "USB\\ADDED"));
            }
            finally
            {
                // Removal in finally keeps the pair out of later tests; a second removal returns
                // false.
                Assert.True(FTManager.RemoveVIDPID(0x1234, 0x4321));
            }
            Assert.False(FTManager.RemoveVIDPID(0x1234, 0x4321));
        }

        [Fact]
        public void LibraryVersionComesFromTheAssembly()
        {
            Assert.Equal("1.1.23.1", FTManager.GetLibraryVersion());
        }
    }
}
