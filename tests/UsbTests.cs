/*
 * Drives the USB-layer classes directly over a simulated chip, with no manager in between. xUnit
 * builds a new instance for each test, so every test gets a freshly plugged chip, opened by device
 * id in the constructor and unplugged in Dispose. The tests cover vendor control requests and
 * descriptors, bulk transfers with a stoppable read task, and BufferQueue on its own.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using CALVOLOR.D2xx.WinRT.USB;
using StandIn;
using Windows.Devices.Usb;
using Xunit;
using static CALVOLOR.D2xx.WinRT.Tests.Plugged;

namespace CALVOLOR.D2xx.WinRT.Tests
{
    /// <summary>
    /// ControlRequest and BulkRequest built over a UsbDevice as an app would, on a chip whose
    /// product id no manager watches.
    /// </summary>
    [Collection("UsbBus")]
    public class UsbTests : IDisposable
    {
        private readonly SimulatedChip chip = new SimulatedChip(0x0403, 0x60F0, 0x0600, "USB\\U", "Maker", "Direct", "DIRECT", 1, 64);
        private readonly UsbDevice device;

        public UsbTests()
        {
            UsbBus.Plug(chip);
            device = Run(UsbDevice.FromIdAsync("USB\\U"));
        }

        public void Dispose()
        {
            UsbBus.Unplug(chip);
        }

        [Fact]
        public void ControlRequestSendsVendorRequestsAndReadsDescriptors()
        {
            var control = new ControlRequest(device);
            Assert.True(Run(control.FtVendorRequest(UsbTransferDirection.Out, 0x09, 7, 0)));
            var buffer = new Windows.Storage.Streams.Buffer(1);
            // The In request 0x0A returns, in one byte, the value 7 that the Out request 0x09
            // sent.
            Assert.True(Run(control.FtVendorRequest(UsbTransferDirection.In, 0x0A, 0, 0, 1, buffer)));
            Assert.Equal(new byte[] { 7 }, buffer.ToArray());
            var descriptor = Run(control.GetDeviceDescriptor()).ToArray();
            // Bytes 8 to 13 of a standard USB device descriptor hold idVendor, idProduct and
            // bcdDevice, little-endian: here 0x0403, 0x60F0 and 0x0600.
            Assert.Equal(new byte[] { 0x03, 0x04, 0xF0, 0x60, 0x00, 0x06 }, descriptor.Skip(8).Take(6));
            // Byte 15 is the product string index, which resolves to the chip's product string.
            Assert.Equal("Direct", Run(control.GetStringDescriptor(descriptor[15])));
            control.Close();
            Assert.ThrowsAny<Exception>(() => Run(control.GetDeviceDescriptor()));
        }

        [Fact]
        public void BulkRequestWritesReadsPausesAndPurges()
        {
            var bulk = new BulkRequest(device.DefaultInterface.BulkInPipes[0], device.DefaultInterface.BulkOutPipes[0]);
            Assert.True(bulk.SetTimeouts(300, 300));
            Assert.True(bulk.StartInTask());
            // Gives the read task time to start before anything is written.
            Thread.Sleep(100);
            // The simulated chip hands written bytes back on the in pipe, so the read returns 1,
            // 2, 3.
            Assert.Equal(3u, Run(bulk.Write(new byte[] { 1, 2, 3 }, 3)));
            var read = new byte[3];
            Assert.Equal(3u, Run(bulk.Read(read, 3)));
            Assert.Equal(new byte[] { 1, 2, 3 }, read);

            // While the task is stopped, the two written bytes are held and arrive after the
            // restart.
            Assert.True(bulk.StopInTask());
            Run(bulk.Write(new byte[] { 4, 5 }, 2));
            Thread.Sleep(100);
            Assert.True(bulk.RestartInTask());
            Assert.Equal(2u, Run(bulk.Read(read, 2)));

            Run(bulk.Write(new byte[] { 6 }, 1));
            Thread.Sleep(100);
            // Purging both directions drops byte 6, so the next read ends at the 300 ms timeout
            // with 0 bytes.
            Assert.True(bulk.Purge(true, true));
            Assert.Equal(0u, Run(bulk.Read(read, 1)));
            bulk.Close();
        }

        [Fact]
        public void QueueKeepsUnreadBytesAndLetsOtherThreadsInAfterAFailure()
        {
            // Capacity is 4, so appending two bytes to three stored ones throws, and a read asking
            // for more than its 1-byte buffer returns 0.
            var queue = new BufferQueue(4);
            queue.Append(new byte[] { 1, 2, 3 });
            Assert.ThrowsAny<Exception>(() => queue.Append(new byte[] { 4, 5 }));
            Assert.Equal(0u, queue.Read(new byte[1], 0, 2));
            var read = new byte[3];
            // Each call runs on another thread with a deadline, to show the failed calls above
            // left no lock held.
            Assert.True(Task.Run(() => queue.Read(read, 0, 3)).Wait(2000));
            Assert.Equal(new byte[] { 1, 2, 3 }, read);
            // A 4-byte append fits once the queue has been emptied, and fills it exactly.
            Assert.True(Task.Run(() => queue.Append(new byte[] { 6, 7, 8, 9 })).Wait(2000));
            Assert.Equal(4u, queue.Count);
        }
    }
}
