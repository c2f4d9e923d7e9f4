using System;
using System.Linq;
using System.Threading;
using CALVOLOR.D2xx.WinRT.Device;
using StandIn;
using Windows.Foundation;
using Xunit;

namespace CALVOLOR.D2xx.WinRT.Tests
{
    /// <summary>
    /// The plugged chips and the manager's device list are global, so every test that plugs a
    /// chip runs in this one collection.
    /// </summary>
    [CollectionDefinition("UsbBus", DisableParallelization = true)]
    public class UsbBusCollection { }

    /// <summary>
    /// A simulated chip of vendor 0x0403 with a blank memory of 128 words unless given, plugged until disposed.
    /// The constructor waits until each channel is listed with its strings.
    /// </summary>
    internal sealed class Plugged : IDisposable
    {
        internal static readonly FTManager Manager = new FTManager();

        internal Plugged(ushort bcdDevice, string serialNumber, int channels = 1, ushort productId = 0x6001,
            bool listed = true, Action<SimulatedChip> prepare = null, int words = 128)
        {
            SerialNumber = serialNumber;
            Chip = new SimulatedChip(0x0403, productId, bcdDevice, "USB\\" + serialNumber, "Maker", "Prod " + serialNumber, serialNumber, channels, words);
            // Bit 0 of word 0 clear lists bcdDevice 0x0600 as an FT232R.
            Chip.Memory[0] = 0;
            prepare?.Invoke(Chip);
            UsbBus.Plug(Chip);
            if (listed)
            {
                WaitFor(() => Chip.Channels.All(channel => Node(channel)?.Description == "Prod " + serialNumber + Suffix(channel)));
            }
        }

        internal SimulatedChip Chip { get; }
        internal string SerialNumber { get; }

        internal IFTDeviceInfoNode Node(SimulatedChannel channel)
        {
            return Manager.GetDeviceList().FirstOrDefault(node => node.DeviceId == channel.Id);
        }

        internal string Suffix(SimulatedChannel channel)
        {
            return Chip.Channels.Count > 1 ? " " + (char)('A' + channel.Number) : "";
        }

        internal IFTDevice Open(int channel = 0)
        {
            return Manager.OpenBySerialNumber(SerialNumber + Suffix(Chip.Channels[channel]));
        }

        public void Dispose()
        {
            UsbBus.Unplug(Chip);
            WaitFor(() => Chip.Channels.All(channel => Node(channel) == null));
        }

        internal static void WaitFor(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting.");
                Thread.Sleep(5);
            }
        }

        internal static T Run<T>(IAsyncOperation<T> operation)
        {
            return operation.AsTask().Result;
        }
    }
}
