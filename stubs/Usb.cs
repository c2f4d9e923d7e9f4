// Stand-in for the Windows.Devices.Usb members the library calls. A UsbDevice is one plugged
// interface (one channel) of a simulated chip; its transfers go to that chip.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using StandIn;

namespace Windows.Devices.Usb
{
    public enum UsbTransferDirection { Out, In }

    public enum UsbControlRecipient { Device, SpecifiedInterface, Endpoint, Other, DefaultInterface }

    public enum UsbControlTransferType { Standard, Class, Vendor }

    public sealed class UsbControlRequestType
    {
        public UsbTransferDirection Direction { get; set; }
        public UsbControlTransferType ControlTransferType { get; set; }
        public UsbControlRecipient Recipient { get; set; }
    }

    public sealed class UsbSetupPacket
    {
        public UsbControlRequestType RequestType { get; set; }
        public byte Request { get; set; }
        public uint Value { get; set; }
        public uint Index { get; set; }
        public uint Length { get; set; }
    }

    public sealed class UsbDeviceDescriptor
    {
        internal UsbDeviceDescriptor(uint bcdDevice)
        {
            BcdDeviceRevision = bcdDevice;
        }

        public uint BcdDeviceRevision { get; }
    }

    public sealed class UsbBulkInEndpointDescriptor
    {
        internal UsbBulkInEndpointDescriptor(uint maxPacketSize)
        {
            MaxPacketSize = maxPacketSize;
        }

        public uint MaxPacketSize { get; }
    }

    public sealed class UsbBulkInPipe
    {
        private readonly SimulatedChannel channel;

        internal UsbBulkInPipe(SimulatedChannel channel)
        {
            this.channel = channel;
            InputStream = new PipeStream(channel);
            EndpointDescriptor = new UsbBulkInEndpointDescriptor(channel.MaxPacketSize);
        }

        public IInputStream InputStream { get; }

        public UsbBulkInEndpointDescriptor EndpointDescriptor { get; }

        public void FlushBuffer()
        {
            channel.ClearReceived();
        }
    }

    public sealed class UsbBulkOutPipe
    {
        internal UsbBulkOutPipe(SimulatedChannel channel)
        {
            OutputStream = new PipeStream(channel);
        }

        public IOutputStream OutputStream { get; }
    }

    public sealed class UsbInterface
    {
        internal UsbInterface(SimulatedChannel channel)
        {
            InterfaceNumber = (byte)channel.Number;
            BulkInPipes = new[] { new UsbBulkInPipe(channel) };
            BulkOutPipes = new[] { new UsbBulkOutPipe(channel) };
        }

        public byte InterfaceNumber { get; }

        public IReadOnlyList<UsbBulkInPipe> BulkInPipes { get; }

        public IReadOnlyList<UsbBulkOutPipe> BulkOutPipes { get; }
    }

    public sealed class UsbConfiguration
    {
        internal UsbConfiguration(UsbInterface usbInterface)
        {
            UsbInterfaces = new[] { usbInterface };
        }

        public IReadOnlyList<UsbInterface> UsbInterfaces { get; }
    }

    /// <summary>
    /// One opened interface of a plugged chip; after Dispose its transfers fail.
    /// </summary>
    public sealed class UsbDevice : IDisposable
    {
        private SimulatedChannel channel;

        internal UsbDevice(SimulatedChannel channel)
        {
            this.channel = channel;
            DeviceDescriptor = new UsbDeviceDescriptor(channel.Chip.BcdDevice);
            DefaultInterface = new UsbInterface(channel);
            Configuration = new UsbConfiguration(DefaultInterface);
        }

        public UsbDeviceDescriptor DeviceDescriptor { get; }

        public UsbInterface DefaultInterface { get; }

        public UsbConfiguration Configuration { get; }

        /// <summary>
        /// Returns a plain fixed-format string that UsbBus compares with each watcher's selector,
        /// unlike Windows, whose selector is an Advanced Query Syntax string.
        /// </summary>
        public static string GetDeviceSelector(uint vendorId, uint productId)
        {
            return string.Format("USB VID_{0:X4} PID_{1:X4}", vendorId, productId);
        }

        public static IAsyncOperation<UsbDevice> FromIdAsync(string deviceId)
        {
            var found = UsbBus.Find(deviceId);
            return Task.FromResult(found == null ? null : new UsbDevice(found)).AsAsyncOperation();
        }

        /// <summary>
        /// The setup packet's Length is ignored in this stub: the reply is cut only to the buffer's
        /// capacity, whereas Windows asks the device for at most Length bytes.
        /// </summary>
        public IAsyncOperation<IBuffer> SendControlInTransferAsync(UsbSetupPacket setupPacket, IBuffer buffer)
        {
            return Task.Run(() =>
            {
                var reply = Open().ControlIn(setupPacket);
                var bytes = ((Storage.Streams.Buffer)buffer).Bytes;
                var length = Math.Min(reply.Length, bytes.Length);
                Array.Copy(reply, bytes, length);
                buffer.Length = (uint)length;
                return buffer;
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Only the setup packet reaches the simulated chip; the buffer's bytes are dropped and the
        /// count is the smaller of the two lengths, while Windows sends them as the data stage.
        /// </summary>
        public IAsyncOperation<uint> SendControlOutTransferAsync(UsbSetupPacket setupPacket, IBuffer buffer)
        {
            return Task.Run(() =>
            {
                Open().ControlOut(setupPacket);
                return Math.Min(setupPacket.Length, buffer == null ? 0 : buffer.Length);
            }).AsAsyncOperation();
        }

        public void Dispose()
        {
            channel = null;
        }

        private SimulatedChannel Open()
        {
            return channel ?? throw new ObjectDisposedException(nameof(UsbDevice));
        }
    }
}
