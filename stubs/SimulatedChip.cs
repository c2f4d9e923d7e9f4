// Stand-in for the USB bus and a serial-converter chip, neither of which exists on this machine.
// A test or the example plugs a SimulatedChip with UsbBus.Plug; every reply is computed from what
// was plugged and what the library sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Usb;
using Windows.Storage.Streams;

namespace StandIn
{
    public static class UsbBus
    {
        private static readonly List<SimulatedChip> chips = new List<SimulatedChip>();
        private static readonly List<DeviceWatcher> watchers = new List<DeviceWatcher>();

        public static void Plug(SimulatedChip chip)
        {
            lock (chips)
            {
                chips.Add(chip);
                watchers.ForEach(watcher => Report(watcher, chip, true));
            }
        }

        /// <summary>
        /// Pending and later transfers of the chip fail, then the watchers report its removal.
        /// </summary>
        public static void Unplug(SimulatedChip chip)
        {
            lock (chips)
            {
                chips.Remove(chip);
                chip.Remove();
                watchers.ForEach(watcher => Report(watcher, chip, false));
            }
        }

        internal static void Watch(DeviceWatcher watcher)
        {
            lock (chips)
            {
                watchers.Add(watcher);
                chips.ForEach(chip => Report(watcher, chip, true));
            }
        }

        internal static void Unwatch(DeviceWatcher watcher)
        {
            lock (chips)
            {
                watchers.Remove(watcher);
            }
        }

        internal static SimulatedChannel Find(string id)
        {
            lock (chips)
            {
                return chips.SelectMany(chip => chip.Channels).FirstOrDefault(channel => channel.Id == id);
            }
        }

        private static void Report(DeviceWatcher watcher, SimulatedChip chip, bool added)
        {
            if (watcher.Selector != UsbDevice.GetDeviceSelector(chip.VendorId, chip.ProductId))
            {
                return;
            }
            foreach (var channel in chip.Channels)
            {
                if (added)
                    watcher.RaiseAdded(channel.Id);
                else
                    watcher.RaiseRemoved(channel.Id);
            }
        }
    }

    /// <summary>
    /// A chip with one interface per channel; the channels share one configuration memory whose
    /// addresses wrap modulo its size. A string left null is absent from the descriptors.
    /// </summary>
    public sealed class SimulatedChip
    {
        public SimulatedChip(ushort vendorId, ushort productId, ushort bcdDevice, string deviceId,
            string manufacturer, string product, string serialNumber, int channels, int memoryWords)
        {
            VendorId = vendorId;
            ProductId = productId;
            BcdDevice = bcdDevice;
            DeviceId = deviceId;
            Strings = new[] { manufacturer, product, serialNumber };
            Memory = Enumerable.Repeat((ushort)0xFFFF, memoryWords).ToArray();
            Channels = Enumerable.Range(0, channels).Select(i => new SimulatedChannel(this, i)).ToArray();
        }

        public ushort VendorId { get; }
        public ushort ProductId { get; }
        public ushort BcdDevice { get; }
        public string DeviceId { get; }
        public ushort[] Memory { get; }
        public IReadOnlyList<SimulatedChannel> Channels { get; }

        internal string[] Strings { get; }
        internal bool Removed { get; private set; }

        /// <summary>
        /// The high-speed chips (bcdDevice 0x0700 to 0x0900) send 512-byte packets.
        /// </summary>
        internal uint MaxPacketSize => BcdDevice >= 0x0700 && BcdDevice <= 0x0900 ? 512u : 64u;

        internal void Remove()
        {
            Removed = true;
            foreach (var channel in Channels)
            {
                channel.WakeReader();
            }
        }

        /// <summary>
        /// GET_DESCRIPTOR: type 1 is the 18-byte device descriptor, type 3 a UTF-16LE string.
        /// </summary>
        internal byte[] Descriptor(uint value)
        {
            int type = (int)(value >> 8), index = (int)(value & 0xFF);
            if (type == 1)
            {
                byte StringIndex(int i) => (byte)(Strings[i] == null ? 0 : i + 1);
                return new byte[] { 18, 1, 0x00, 0x02, 0, 0, 0, 64,
                    (byte)VendorId, (byte)(VendorId >> 8), (byte)ProductId, (byte)(ProductId >> 8),
                    (byte)BcdDevice, (byte)(BcdDevice >> 8), StringIndex(0), StringIndex(1), StringIndex(2), 1 };
            }
            if (type == 3 && index >= 1 && index <= 3 && Strings[index - 1] != null)
            {
                var text = Encoding.Unicode.GetBytes(Strings[index - 1]);
                return new byte[] { (byte)(text.Length + 2), 3 }.Concat(text).ToArray();
            }
            throw new IOException("Request stalled: no such descriptor.");
        }
    }

    /// <summary>
    /// One channel: its modem lines, latency timer and pins, the last wValue and wIndex of each
    /// vendor request, and its bulk pipes, with TX wired to RX.
    /// </summary>
    public sealed class SimulatedChannel
    {
        private readonly Dictionary<byte, (uint Value, uint Index)> lastRequests = new Dictionary<byte, (uint, uint)>();
        private readonly Queue<byte> received = new Queue<byte>();
        private readonly SemaphoreSlim arrived = new SemaphoreSlim(0);
        private bool dtr, rts;
        private byte latencyTimer = 16;

        internal SimulatedChannel(SimulatedChip chip, int number)
        {
            Chip = chip;
            Number = number;
        }

        public SimulatedChip Chip { get; }
        public int Number { get; }
        public string Id => Chip.Channels.Count > 1 ? string.Format("{0}&MI_{1:D2}", Chip.DeviceId, Number) : Chip.DeviceId;

        /// <summary>
        /// The pin byte that GET_BIT_MODE returns, as a test sets it.
        /// </summary>
        public byte Pins { get; set; }

        internal uint MaxPacketSize => Chip.MaxPacketSize;

        /// <summary>
        /// CTS follows RTS and DSR follows DTR, as with a loopback plug.
        /// </summary>
        private byte ModemStatus => (byte)((rts ? 0x10 : 0) | (dtr ? 0x20 : 0));

        public (uint Value, uint Index) LastRequest(byte request)
        {
            lock (lastRequests)
            {
                return lastRequests.TryGetValue(request, out var sent) ? sent : throw new KeyNotFoundException("Request " + request + " was never sent.");
            }
        }

        internal byte[] ControlIn(UsbSetupPacket setup)
        {
            CheckPlugged();
            CheckDirection(setup, UsbTransferDirection.In);
            if (setup.RequestType.ControlTransferType == UsbControlTransferType.Standard && setup.Request == 6)
            {
                return Chip.Descriptor(setup.Value);
            }
            Keep(setup);
            switch (setup.Request)
            {
                case 0x90:
                    ushort word;
                    lock (Chip.Memory) word = Chip.Memory[setup.Index % Chip.Memory.Length];
                    return new byte[] { (byte)word, (byte)(word >> 8) };
                case 0x0A:
                    return new byte[] { latencyTimer };
                case 0x0C:
                    return new byte[] { Pins };
                default:
                    throw new IOException("Request stalled.");
            }
        }

        internal void ControlOut(UsbSetupPacket setup)
        {
            CheckPlugged();
            CheckDirection(setup, UsbTransferDirection.Out);
            Keep(setup);
            switch (setup.Request)
            {
                case 0x00:
                    ClearReceived();
                    break;
                case 0x01:
                    if ((setup.Value & 0x100) != 0) dtr = (setup.Value & 0x01) != 0;
                    if ((setup.Value & 0x200) != 0) rts = (setup.Value & 0x02) != 0;
                    break;
                case 0x02:
                case 0x03:
                case 0x04:
                case 0x0B:
                    break;
                case 0x09:
                    latencyTimer = (byte)setup.Value;
                    break;
                case 0x91:
                    lock (Chip.Memory) Chip.Memory[setup.Index % Chip.Memory.Length] = (ushort)setup.Value;
                    break;
                case 0x92:
                    lock (Chip.Memory) Array.Fill(Chip.Memory, (ushort)0xFFFF);
                    break;
                default:
                    throw new IOException("Request stalled.");
            }
        }

        internal void Receive(byte[] bytes)
        {
            CheckPlugged();
            lock (received)
            {
                foreach (var b in bytes) received.Enqueue(b);
            }
            arrived.Release();
        }

        internal void ClearReceived()
        {
            lock (received) received.Clear();
        }

        /// <summary>
        /// The next IN packet: two status bytes, then what was received, up to the packet size.
        /// With nothing received within the latency timer's period, a status-only packet comes.
        /// A cancelled read takes nothing.
        /// </summary>
        internal async Task<byte[]> ReadPacketAsync(uint count, CancellationToken token)
        {
            bool timedOut = false;
            while (true)
            {
                lock (received)
                {
                    CheckPlugged();
                    token.ThrowIfCancellationRequested();
                    if (received.Count > 0 || timedOut)
                    {
                        var n = Math.Min(received.Count, (int)Math.Min(count, MaxPacketSize) - 2);
                        var packet = new byte[2 + n];
                        packet[0] = ModemStatus;
                        for (int i = 0; i < n; i++) packet[2 + i] = received.Dequeue();
                        return packet;
                    }
                }
                timedOut = !await arrived.WaitAsync(Math.Max(1, (int)latencyTimer), token);
            }
        }

        internal void WakeReader()
        {
            arrived.Release();
        }

        private void Keep(UsbSetupPacket setup)
        {
            lock (lastRequests) lastRequests[setup.Request] = (setup.Value, setup.Index);
        }

        private void CheckPlugged()
        {
            if (Chip.Removed) throw new IOException("The device was unplugged.");
        }

        private static void CheckDirection(UsbSetupPacket setup, UsbTransferDirection direction)
        {
            if (setup.RequestType.Direction != direction) throw new IOException("Request stalled: wrong direction.");
        }
    }

    /// <summary>
    /// The stream of a bulk pipe; DataReader and DataWriter reach the channel through it.
    /// </summary>
    internal sealed class PipeStream : IInputStream, IOutputStream
    {
        internal PipeStream(SimulatedChannel channel)
        {
            Channel = channel;
        }

        internal SimulatedChannel Channel { get; }
    }
}
