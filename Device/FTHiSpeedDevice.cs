/*
 * Base class for hi-speed devices. It takes the bulk pipes from the first USB interface and turns
 * a requested baud rate into the wValue/wIndex pair of the SET_BAUD_RATE request, using the
 * HI_SPEED clock. Two fixed rates bypass the divisor; every other rate gets a divisor rounded to
 * eighths.
 */
using System;
using System.Threading.Tasks;
using CALVOLOR.D2xx.WinRT.USB;
using Windows.Foundation;
using Windows.Devices.Usb;

namespace CALVOLOR.D2xx.WinRT.Device {
	internal abstract class FTHiSpeedDevice : FTDevice {
		public FTHiSpeedDevice(IFTDeviceInfoNode node, UsbDevice usb, ControlRequest control)
			: base(node, usb, control) {
			usbBulkIn = usb.Configuration.UsbInterfaces[0].BulkInPipes[0];
			usbBulkOut = usb.Configuration.UsbInterfaces[0].BulkOutPipes[0];
		}

		public override IAsyncOperation<bool> SetBaudRateAsync(uint baudRate) {
			CheckDeviceOpen();
			return Task.Run(async () => {
				uint wValue = 0, wIndex = 0;

				if (CalculateDivisor(baudRate, ref wValue, ref wIndex)) {
					BaudRate = baudRate;
					wIndex |= (uint)InterfaceId;
					return await controlRequest.FtVendorRequest(UsbTransferDirection.Out, (byte)VENDOR_REQUEST.SET_BAUD_RATE, wValue, wIndex, 0, null);
				}
				return false;
			}).AsAsyncOperation();
		}

		const uint calvolorBaseClock = (uint)FT_CLOCK_RATE.HI_SPEED;
		bool CalculateDivisor(uint baudRate, ref uint wValue, ref uint wIndex) {
			// 0x2 << 8 is 0x200, and it is set for every rate.
			wIndex |= (0x2 << 8);
			// Rates within 3% of 12,000,000 send wValue 0, and rates within 3% of 8,000,000 send
			// wValue 1, without computing a divisor.
			if (baudRate >= 11640000 && baudRate <= 12360000) {
				wValue |= 0;
				wIndex |= 0x200;
				return true;
			} else if (baudRate >= 7760000 && baudRate <= 8240000) {
				wValue |= 1;
				wIndex |= 0x200;
				return true;
			}
			var divisor = (double)calvolorBaseClock / baudRate;
			// Rounds to the nearest eighth. A quotient of 26.04 becomes 26.0, and 26.07 becomes
			// 26.125. The cast to uint below keeps only the integer 26. Exact ties go to the even
			// eighth.
			divisor = Math.Round(divisor / 0.125) * 0.125;

			if (!IsWithinValidRange(calvolorBaseClock, baudRate, divisor)) {
				return false;
			}

			// The fractional eighths are encoded separately. The integer part goes in wValue, and
			// the code bits are split between wValue bits 14-15 and wIndex bit 8.
			var subDivisor = GetSubIntDivisor(divisor);

			wIndex |= (subDivisor & 0x04) << 6;
			wValue |= (uint)divisor;
			wValue |= (subDivisor & 0x03) << 14;

			return true;
		}
	}
}
