/*
 * Exercises the device API against simulated chips: each test plugs a chip with Plugged, opens one
 * of its channels through the shared manager, drives the device, then checks the outcome in what
 * the stub kept. That is the last wValue and wIndex of each vendor request, the modem lines it
 * echoes into each packet's status byte, or the bytes it loops from TX back to RX. The class joins
 * the UsbBus collection, so its tests never run in parallel with others of that collection over
 * the global bus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CALVOLOR.D2xx.WinRT.Device;
using Xunit;
using static CALVOLOR.D2xx.WinRT.Tests.Plugged;

namespace CALVOLOR.D2xx.WinRT.Tests
{
    [Collection("UsbBus")]
    public class DeviceTests
    {
        [Fact]
        public void OpenLeaves9600Baud8N1AndCloseEndsCalls()
        {
            using (var plugged = new Plugged(0x0600, "CLOSE"))
            {
                var device = plugged.Open();
                var channel = plugged.Chip.Channels[0];
                Assert.True(device.IsOpen);
                Assert.Equal(9600u, device.GetBaudRate());
                // Opening alone sets 9600 baud. 0x4138 is divisor 312 in the low 14 bits plus
                // 0x4000 for a half step, and 3 MHz / 312.5 = 9600.
                Assert.Equal((0x4138u, 0u), channel.LastRequest(0x03));
                Assert.Equal((DataBits.BITS_8, StopBits.BITS_1, Parity.NONE), (device.GetWordLength(), device.GetStopBits(), device.GetParity()));
                // Request 0x04 holds the data bits in its low byte. 8 with the parity and stop-bit
                // fields zero means 8N1.
                Assert.Equal(8u, channel.LastRequest(0x04).Value);
                Assert.Equal(FlowControl.NONE, device.GetFlowControl());
                Assert.True(Run(device.ResetAsync()));
                device.Close();
                Assert.False(device.IsOpen);
                // Both throw at the call itself, outside Run, so a closed device refuses even the
                // asynchronous setter before any operation is returned.
                Assert.Throws<InvalidOperationException>(() => device.GetBaudRate());
                Assert.Throws<InvalidOperationException>(() => device.SetRtsAsync());
            }
        }

        /// <summary>
        /// The fraction of each divisor sits in bits 14 and 15 of wValue. 0x8003 is 3 plus a
        /// quarter, and 0xC068 is 104 plus an eighth, which at 12 MHz gives 115246 baud, 0.04% off.
        /// wIndex carries the channel number (A is 1) only on two-channel chips, and the FT2232H
        /// row adds 0x200. In the last row, a 14-bit divisor tops out near 16384, about 183 baud at
        /// 3 MHz, so 100 is refused and the divisor set at opening stays the last request.
        /// </summary>
        [Theory]
        [InlineData(0x0600, 1, 115200u, true, 26u, 0u)]            // FT232R: 3 MHz / 26
        [InlineData(0x0700, 2, 115200u, true, 0xC068u, 0x201u)]    // FT2232H: 12 MHz / 104.125, channel A
        [InlineData(0x1000, 1, 921600u, true, 0x8003u, 0u)]        // X series: 3 MHz / 3.25
        [InlineData(0x0500, 2, 921600u, true, 0x8003u, 0x01u)]     // FT2232D: 3 MHz / 3.25, channel A
        [InlineData(0x0200, 1, 921600u, true, 0x8003u, 0u)]        // FT232AM: 3 MHz / 3.25
        [InlineData(0x0600, 1, 100u, false, 0x4138u, 0u)]          // no divisor within 3%: 9600 stays
        public void BaudRateSendsTheChipsDivisor(int bcdDevice, int channels, uint baudRate, bool accepted, uint value, uint index)
        {
            using (var plugged = new Plugged((ushort)bcdDevice, "BAUD-" + bcdDevice + "-" + baudRate, channels, channels > 1 ? (ushort)0x6010 : (ushort)0x6001))
            {
                var device = plugged.Open();
                Assert.Equal(accepted, Run(device.SetBaudRateAsync(baudRate)));
                Assert.Equal(accepted ? baudRate : 9600u, device.GetBaudRate());
                Assert.Equal((value, index), plugged.Chip.Channels[0].LastRequest(0x03));
            }
        }

        [Fact]
        public void DataCharacteristicsAndBreak()
        {
            using (var plugged = new Plugged(0x0600, "FRAME"))
            {
                var device = plugged.Open();
                var channel = plugged.Chip.Channels[0];
                Assert.True(Run(device.SetDataCharacteristicsAsync(DataBits.BITS_7, StopBits.BITS_2, Parity.EVEN)));
                Assert.Equal((DataBits.BITS_7, StopBits.BITS_2, Parity.EVEN), (device.GetWordLength(), device.GetStopBits(), device.GetParity()));
                // 0x1207 is 7 data bits in the low byte, 2 (even) in bits 8 to 10 and 2 (two stop
                // bits) in bits 11 to 13. Break on adds bit 14, giving 0x5207, and break off
                // clears only that bit.
                Assert.Equal(0x1207u, channel.LastRequest(0x04).Value);
                Assert.True(Run(device.SetBreakOnAsync()));
                Assert.Equal(0x5207u, channel.LastRequest(0x04).Value);
                Assert.True(Run(device.SetBreakOffAsync()));
                Assert.Equal(0x1207u, channel.LastRequest(0x04).Value);
            }
        }

        [Fact]
        public void FlowControlRaisesItsLineOrSendsItsCharacters()
        {
            using (var plugged = new Plugged(0x0600, "FLOW"))
            {
                var device = plugged.Open();
                var channel = plugged.Chip.Channels[0];
                Assert.True(Run(device.SetFlowControlAsync(FlowControl.RTS_CTS, 0, 0)));
                Assert.Equal(FlowControl.RTS_CTS, device.GetFlowControl());
                // RTS/CTS is switched on by request 0x02 with 0x100 in wIndex. It also raises RTS:
                // 0x202 is the RTS mask bit 0x200 with RTS bit 0x02, which the stub applies.
                Assert.Equal((0u, 0x100u), channel.LastRequest(0x02));
                Assert.Equal(0x202u, channel.LastRequest(0x01).Value);
                Assert.True(Run(device.SetFlowControlAsync(FlowControl.DTR_DSR, 0, 0)));
                // DTR/DSR writes 0x101, the DTR mask with DTR set; its 0x02 request is not checked
                // here.
                Assert.Equal(0x101u, channel.LastRequest(0x01).Value);
                Assert.True(Run(device.SetFlowControlAsync(FlowControl.XON_XOFF, 0x11, 0x13)));
                // XON/XOFF sends 0x400 in wIndex and packs both characters into wValue, XOFF 0x13
                // high and XON 0x11 low.
                Assert.Equal((0x1311u, 0x400u), channel.LastRequest(0x02));
            }
        }

        [Fact]
        public void ModemLinesShowInTheModemStatus()
        {
            using (var plugged = new Plugged(0x0600, "MODEM"))
            {
                var device = plugged.Open();
                Assert.True(Run(device.SetRtsAsync()));
                // The stub echoes RTS as CTS (0x10) and DTR as DSR (0x20) in the first status byte
                // of each IN packet, which shows here as 0x1000 and 0x2000. The wait covers the
                // next packet, which is status-only once the latency timer runs out with no data.
                WaitFor(() => (device.GetModemStatus() & 0x1000) != 0);
                Assert.True(Run(device.ClearRtsAsync()));
                WaitFor(() => (device.GetModemStatus() & 0x1000) == 0);
                Assert.True(Run(device.SetDtrAsync()));
                WaitFor(() => (device.GetModemStatus() & 0x2000) != 0);
                Assert.True(Run(device.ClearDtrAsync()));
                WaitFor(() => (device.GetModemStatus() & 0x2000) == 0);
            }
        }

        [Fact]
        public void LatencyTimerReadsBack()
        {
            using (var plugged = new Plugged(0x0600, "LATENCY"))
            {
                var device = plugged.Open();
                Assert.True(Run(device.SetLatencyTimerAsync(5)));
                Assert.Equal(5, Run(device.GetLatencyTimerAsync()));
            }
        }

        [Fact]
        public void BitModeIsSetAndPinsRead()
        {
            using (var plugged = new Plugged(0x0600, "BITMODE"))
            {
                var device = plugged.Open();
                Assert.True(Run(device.SetBitModeAsync(BitMode.ASYNC_BITBANG, 0xF0)));
                // wValue 0x01F0 holds the mode, 1 for asynchronous bit-bang, in its high byte and
                // the mask 0xF0 in its low byte.
                Assert.Equal((0x01F0u, 0u), plugged.Chip.Channels[0].LastRequest(0x0B));
                plugged.Chip.Channels[0].Pins = 0x5A;
                Assert.Equal(0x5A, Run(device.GetBitModeAsync()));
            }
        }

        [Theory]
        [InlineData(0x0200, 1, 0, BitMode.ASYNC_BITBANG)]  // FT232AM has no bit modes
        [InlineData(0x0400, 1, 0, BitMode.MPSSE)]          // FT232BM: asynchronous bit-bang only
        [InlineData(0x0500, 2, 0, BitMode.CBUS_BITBANG)]   // FT2232D
        [InlineData(0x0600, 1, 0, BitMode.MPSSE)]          // FT232R
        [InlineData(0x0700, 2, 1, BitMode.SYNC_FIFO)]      // FT2232H: synchronous FIFO on channel A only
        [InlineData(0x0800, 4, 0, BitMode.FAST_SERIAL)]    // FT4232H
        [InlineData(0x1000, 1, 0, BitMode.MCU_HOST)]       // X series
        public void ChipsRefuseTheBitModesTheyLack(int bcdDevice, int channels, int channel, BitMode mode)
        {
            using (var plugged = new Plugged((ushort)bcdDevice, "NOBITMODE-" + bcdDevice, channels, channels > 1 ? (ushort)0x6010 : (ushort)0x6001))
            {
                var device = plugged.Open(channel);
                Assert.False(Run(device.SetBitModeAsync(mode, 0xFF)));
                // Each row plugs a fresh chip, so KeyNotFoundException proves that no 0x0B request
                // was ever sent, neither by opening nor by the refused call.
                Assert.Throws<KeyNotFoundException>(() => plugged.Chip.Channels[channel].LastRequest(0x0B));
            }
        }

        [Fact]
        public void WrittenBytesReadBackInOrderAcrossPackets()
        {
            using (var plugged = new Plugged(0x0600, "LOOP"))
            {
                var device = plugged.Open();
                var sent = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
                // At bcdDevice 0x0600, packets are 64 bytes, two of them status. The 200 bytes
                // therefore return in at least four packets (62, 62, 62, 14), and the wait lets
                // all of them reach the queue before one read drains it.
                Assert.Equal(200u, Run(device.WriteAsync(sent, 200)));
                WaitFor(() => device.GetQueueStatus() == 200);
                var received = new byte[200];
                Assert.Equal(200u, Run(device.ReadAsync(received, 200)));
                Assert.Equal(sent, received);
                Assert.Equal(0u, device.GetQueueStatus());
            }
        }

        [Fact]
        public void ReadOfMoreThanArrivesGivesZeroAfterTheTimeout()
        {
            using (var plugged = new Plugged(0x0600, "TIMEOUT"))
            {
                var device = plugged.Open();
                Assert.True(device.SetTimeouts(300, 300));
                Run(device.WriteAsync(new byte[10], 10));
                var watch = Stopwatch.StartNew();
                // Only 10 of the 20 bytes ever arrive, so after the 300 ms timeout the read gives
                // 0 and leaves the 10 bytes queued; the range allows for timer slack.
                Assert.Equal(0u, Run(device.ReadAsync(new byte[20], 20)));
                Assert.InRange(watch.ElapsedMilliseconds, 250, 5000);
                Assert.Equal(10u, device.GetQueueStatus());
            }
        }

        [Fact]
        public void RxPurgeDropsQueuedData()
        {
            using (var plugged = new Plugged(0x0600, "PURGE"))
            {
                var device = plugged.Open();
                Run(device.WriteAsync(new byte[10], 10));
                WaitFor(() => device.GetQueueStatus() == 10);
                Assert.True(device.Purge(true, false));
                Assert.Equal(0u, device.GetQueueStatus());
            }
        }

        [Fact]
        public void RxPurgeOfAFullQueueDropsTheWaitingPackets()
        {
            using (var plugged = new Plugged(0x0700, "FULL", 2, 0x6010))
            {
                var device = plugged.Open();
                // 72 packets of 510 bytes: 64 fill the queue, one waits for room, seven wait in their slots.
                Assert.Equal(36720u, Run(device.WriteAsync(Enumerable.Repeat((byte)1, 36720).ToArray(), 36720)));
                WaitFor(() => device.GetQueueStatus() == 32640);
                // The pause gives the packets beyond the full queue time to reach their waiting
                // state before the purge.
                Thread.Sleep(300);
                Assert.True(device.Purge(true, false));
                Assert.Equal(0u, device.GetQueueStatus());
                // The two fresh bytes must come back alone, so none of the waiting 510-byte
                // packets of ones survives the purge.
                Run(device.WriteAsync(new byte[] { 2, 3 }, 2));
                var received = new byte[2];
                Assert.Equal(2u, Run(device.ReadAsync(received, 2)));
                Assert.Equal(new byte[] { 2, 3 }, received);
            }
        }

        [Fact]
        public void StoppedInTaskHoldsBytesUntilRestarted()
        {
            using (var plugged = new Plugged(0x0600, "PAUSE"))
            {
                var device = plugged.Open();
                Assert.True(device.StopInTask());
                Run(device.WriteAsync(new byte[10], 10));
                Thread.Sleep(100);
                // With the IN task stopped, 100 ms of latency periods pass while the 10 bytes stay
                // in the stub's queue; restarting lets them through.
                Assert.Equal(0u, device.GetQueueStatus());
                Assert.True(device.RestartInTask());
                WaitFor(() => device.GetQueueStatus() == 10);
            }
        }

        [Fact]
        public void IsOpenChangesAreRaisedOnDeviceAndNode()
        {
            using (var plugged = new Plugged(0x0600, "NOTIFY"))
            {
                var node = plugged.Node(plugged.Chip.Channels[0]);
                var heard = new List<string>();
                PropertyChangedEventHandler handler = (sender, e) => { lock (heard) heard.Add((sender == node ? "node " : "device ") + e.PropertyName); };
                node.PropertyChanged += handler;
                var device = plugged.Open();
                device.PropertyChanged += handler;
                device.Close();
                Assert.Same(device, plugged.Open());
                // The handler joins the device only after it opens, so the first IsOpen heard is
                // the node's alone. Close raises it on the node, then the device, and reopening
                // returns the same device object and raises both again.
                Assert.Equal(new[] { "node IsOpen", "node IsOpen", "device IsOpen", "node IsOpen", "device IsOpen" }, heard);
            }
        }
    }
}
