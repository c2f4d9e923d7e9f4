/*
 * Sends USB control transfers to a device: standard GET_DESCRIPTOR requests for the device
 * descriptor and for string descriptors, plus vendor-type requests with a caller-chosen request
 * code, value, index and optional data buffer. ControlRequestImpl owns the UsbDevice and does the
 * work, exposing each Task as an IAsyncOperation for Windows Runtime callers. ControlRequest is
 * the public activatable face: its constructor creates one ControlRequestImpl and each method
 * forwards to it unchanged. Close disposes the impl, which disposes and clears the device.
 */
#pragma warning disable 0108
using System;
using System.Runtime.InteropServices.WindowsRuntime;

namespace CALVOLOR.D2xx.WinRT.USB
{
    /// <summary>
    /// Instance interface restricted by ExclusiveTo to ControlRequest; each of its operations
    /// returns an IAsyncOperation that completes when the control transfer does.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::CALVOLOR.D2xx.WinRT.USB.ControlRequest))]
    [global::Windows.Foundation.Metadata.VersionAttribute(16908288)]
    [global::Windows.Foundation.Metadata.GuidAttribute(0xD0A0DC91, 0xCBBE, 0x5B54, 0x62, 0x86, 0xFD, 0x7F, 0x84, 0x5C, 0x55, 0x54)]
    internal interface IControlRequestClass
    {
        global::Windows.Foundation.IAsyncOperation<bool> FtVendorRequest([global::System.Runtime.InteropServices.In] global::Windows.Devices.Usb.UsbTransferDirection dir, [global::System.Runtime.InteropServices.In] int vendorRequest, [global::System.Runtime.InteropServices.In] uint wValue, [global::System.Runtime.InteropServices.In] uint wIndex, [global::System.Runtime.InteropServices.In] uint wLength, [global::System.Runtime.InteropServices.In] global::Windows.Storage.Streams.IBuffer buf);
        global::Windows.Foundation.IAsyncOperation<global::Windows.Storage.Streams.IBuffer> GetDeviceDescriptor();
        global::Windows.Foundation.IAsyncOperation<string> GetStringDescriptor([global::System.Runtime.InteropServices.In] uint index);
    }
}
namespace CALVOLOR.D2xx.WinRT.USB
{
    /// <summary>
    /// Factory interface named by the Activatable attribute; CreateControlRequest is how the
    /// single-argument constructor appears to Windows Runtime callers.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::CALVOLOR.D2xx.WinRT.USB.ControlRequest))]
    [global::Windows.Foundation.Metadata.VersionAttribute(16908288)]
    [global::Windows.Foundation.Metadata.GuidAttribute(0xE5B59A4D, 0xC699, 0x5FCA, 0x41, 0x9F, 0x46, 0x47, 0xB1, 0xD4, 0x15, 0x94)]
    internal interface IControlRequestFactory
    {
        global::CALVOLOR.D2xx.WinRT.USB.ControlRequest CreateControlRequest([global::System.Runtime.InteropServices.In] global::Windows.Devices.Usb.UsbDevice dev);
    }
}
namespace CALVOLOR.D2xx.WinRT.USB
{
    /// <summary>
    /// Internal, so only ControlRequest reaches it; it takes ownership of the device passed in,
    /// since Dispose disposes that device.
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16908288)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(typeof(global::CALVOLOR.D2xx.WinRT.USB.IControlRequestFactory), 16908288)]
    internal sealed class ControlRequestImpl : global::System.IDisposable, global::CALVOLOR.D2xx.WinRT.USB.IControlRequestClass
    {
        // Method(s) from implemented interface(s):
        public global::Windows.Foundation.IAsyncOperation<bool> FtVendorRequest(global::Windows.Devices.Usb.UsbTransferDirection dir, int vendorRequest, uint wValue, uint wIndex, uint wLength, global::Windows.Storage.Streams.IBuffer buf)
        {
            // Unlike the other two operations this is not wrapped in Task.Run: the argument check
            // and packet setup run on the caller's thread until the first await inside
            // FtVendorRequestAsync.
            return global::System.WindowsRuntimeSystemExtensions.AsAsyncOperation<bool>(FtVendorRequestAsync(dir, vendorRequest, wValue, wIndex, wLength, buf));
        }
        public global::Windows.Foundation.IAsyncOperation<global::Windows.Storage.Streams.IBuffer> GetDeviceDescriptor()
        {
            // Task.Run moves the transfer onto the thread pool and AsAsyncOperation exposes the
            // resulting Task; an exception from the transfer faults the returned operation.
            return global::System.WindowsRuntimeSystemExtensions.AsAsyncOperation<global::Windows.Storage.Streams.IBuffer>(global::System.Threading.Tasks.Task.Run<global::Windows.Storage.Streams.IBuffer>(
            async   () =>
            {
                // Request 6 is the standard USB GET_DESCRIPTOR code; Value 256 is 0x0100,
                // descriptor type 1 (device) in the high byte and index 0 in the low byte, and 18
                // is the fixed length of a device descriptor.
                global::Windows.Devices.Usb.UsbSetupPacket setupPacket = new global::Windows.Devices.Usb.UsbSetupPacket
                {
                    RequestType = new global::Windows.Devices.Usb.UsbControlRequestType
                    {
                        Recipient = global::Windows.Devices.Usb.UsbControlRecipient.Device,
                        ControlTransferType = global::Windows.Devices.Usb.UsbControlTransferType.Standard,
                        Direction = global::Windows.Devices.Usb.UsbTransferDirection.In
                    },
                    Request = 6,
                    Value = 256,
                    Index = 0,
                    Length = 18
                };

                // The buffer is sized to match the requested Length, and this same buffer is
                // returned after the await rather than the IBuffer that the transfer call returns.
                global::Windows.Storage.Streams.IBuffer buf = new global::Windows.Storage.Streams.Buffer(18);
                await device.SendControlInTransferAsync(setupPacket, buf);
                return buf;
            }));
        }
        public global::Windows.Foundation.IAsyncOperation<string> GetStringDescriptor(uint index)
        {
            return global::System.WindowsRuntimeSystemExtensions.AsAsyncOperation<string>(System.Threading.Tasks.Task.Run(
            async   () =>
            {
                // Value puts descriptor type 3 (string) in the high byte and the index in the low
                // byte: index 2 gives 0x0302, and index 0x105 is masked to 0x05, giving 0x0305.
                // Index is not set here, and Length 255 asks for up to the largest size a one-byte
                // descriptor length can describe.
                global::Windows.Devices.Usb.UsbSetupPacket setupPacket = new global::Windows.Devices.Usb.UsbSetupPacket
                {
                    RequestType = new global::Windows.Devices.Usb.UsbControlRequestType
                    {
                        Recipient = global::Windows.Devices.Usb.UsbControlRecipient.Device,
                        Direction = global::Windows.Devices.Usb.UsbTransferDirection.In,
                        ControlTransferType = global::Windows.Devices.Usb.UsbControlTransferType.Standard
                    },
                    Request = 6,
                    Value = (ushort)((3 << 8) | (index & 0xFF)),
                    Length = (ushort)255
                };

                global::Windows.Storage.Streams.IBuffer buf = new global::Windows.Storage.Streams.Buffer(255);
                await device.SendControlInTransferAsync(setupPacket, buf);

                // The first two bytes of a string descriptor hold its length and type, so decoding
                // starts at offset 2 and reads UTF-16 little-endian text; with buf.Length 10, the
                // 8 remaining bytes become 4 characters.
                return System.Text.Encoding.Unicode.GetString(buf.ToArray(), 2, (int)buf.Length - 2);
            }));
        }

        /// <summary>
        /// Builds a vendor-type control request addressed to the device and reports the outcome as
        /// a bool, returning false for a buffer that is too small instead of attempting the
        /// transfer.
        /// </summary>
        private async global::System.Threading.Tasks.Task<bool> FtVendorRequestAsync(global::Windows.Devices.Usb.UsbTransferDirection dir, int vendorRequest, uint wValue, uint wIndex, uint wLength, global::Windows.Storage.Streams.IBuffer buf)
        {
            // A data stage needs a buffer with capacity of at least wLength bytes: wLength 4 with
            // a 2-byte buffer, or with null, returns false before any transfer, while wLength 0
            // allows a null buf.
            if ((wLength > 0) && ((buf == null) || (buf.Capacity < wLength)))
            {
                return false;
            }

            // The request code is cast to byte, so only its low 8 bits are sent: vendorRequest
            // 0x104 goes out as 4.
            global::Windows.Devices.Usb.UsbSetupPacket setupPacket = new global::Windows.Devices.Usb.UsbSetupPacket
            {
                RequestType = new global::Windows.Devices.Usb.UsbControlRequestType
                {
                    Recipient = global::Windows.Devices.Usb.UsbControlRecipient.Device,
                    Direction = dir,
                    ControlTransferType = global::Windows.Devices.Usb.UsbControlTransferType.Vendor
                },
                Request = (byte)vendorRequest,
                Index = wIndex,
                Value = wValue,
                Length = wLength
            };

            // For In the device writes into buf, and success is reported once the transfer
            // completes, whatever byte count arrived; for Out, true requires exactly wLength bytes
            // sent, so a short write returns false.
            if (dir == global::Windows.Devices.Usb.UsbTransferDirection.In)
            {
                await device.SendControlInTransferAsync(setupPacket, buf);
                return true;
            }
            else
            {
                uint transferred = await device.SendControlOutTransferAsync(setupPacket, buf);
                return (transferred == wLength);
            }
        }

        /// <summary>
        /// Disposes the device this instance owns and clears the field, so a second Dispose does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (device != null)
            {
                device.Dispose();
                device = null;
            }
        }

        public ControlRequestImpl([global::System.Runtime.InteropServices.In] global::Windows.Devices.Usb.UsbDevice dev)
        {
            device = dev;
        }
        
        // Fields:
        private global::Windows.Devices.Usb.UsbDevice device;
    }
}
namespace CALVOLOR.D2xx.WinRT.USB
{
    /// <summary>
    /// Public wrapper that Windows Runtime callers activate; it keeps one ControlRequestImpl for
    /// its lifetime and adds nothing beyond forwarding.
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16908288)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(typeof(global::CALVOLOR.D2xx.WinRT.USB.IControlRequestFactory), 16908288)]
    public sealed class ControlRequest : global::Windows.Foundation.IClosable, global::CALVOLOR.D2xx.WinRT.USB.IControlRequestClass, global::Windows.Foundation.IStringable
    {
        private readonly global::CALVOLOR.D2xx.WinRT.USB.ControlRequestImpl impl;

        public ControlRequest([global::System.Runtime.InteropServices.In] global::Windows.Devices.Usb.UsbDevice dev) { impl = new global::CALVOLOR.D2xx.WinRT.USB.ControlRequestImpl(dev); }
        public void Close() { impl.Dispose(); }
        /// <summary>
        /// The defaults wLength 0 and buf null describe a request with no data stage, which passes
        /// the buffer check in FtVendorRequestAsync.
        /// </summary>
        public global::Windows.Foundation.IAsyncOperation<bool> FtVendorRequest([global::System.Runtime.InteropServices.In] global::Windows.Devices.Usb.UsbTransferDirection dir, [global::System.Runtime.InteropServices.In] int vendorRequest, [global::System.Runtime.InteropServices.In] uint wValue, [global::System.Runtime.InteropServices.In] uint wIndex, [global::System.Runtime.InteropServices.In] uint wLength = 0, [global::System.Runtime.InteropServices.In] global::Windows.Storage.Streams.IBuffer buf = null) { return impl.FtVendorRequest(dir, vendorRequest, wValue, wIndex, wLength, buf); }
        public global::Windows.Foundation.IAsyncOperation<global::Windows.Storage.Streams.IBuffer> GetDeviceDescriptor() { return impl.GetDeviceDescriptor(); }
        public global::Windows.Foundation.IAsyncOperation<string> GetStringDescriptor([global::System.Runtime.InteropServices.In] uint index) { return impl.GetStringDescriptor(index); }
        /// <summary>
        /// Calls the inherited object.ToString, so the result is the class's full type name.
        /// </summary>
        string global::Windows.Foundation.IStringable.ToString() { return ToString(); }
    }
}
