/*
 * Drives one channel of an FT2232D over USB vendor control requests, and converts between the raw
 * 16-bit EEPROM word array and Ft2232DEepromData. The constructor records the channel number,
 * which SetBaudRateAsync and SetBitModeAsync place in the low bits of wIndex. Baud rates pass
 * through the inherited CalculateBaudDivisor, and CalculateBaudRate packs its result.
 * ParseEepromData and GenerateEepromData use the same word layout in reverse: both channels'
 * settings in word 0, IDs and configuration in words 1-6, string descriptor pointers in words 7-9,
 * and the EEPROM type in word 10.
 */
using CALVOLOR.D2xx.WinRT.Device.EEPROM;
using CALVOLOR.D2xx.WinRT.USB;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using Windows.Devices.Usb;
using Windows.Foundation;

namespace CALVOLOR.D2xx.WinRT.Device.FT2232D {
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    sealed class FT2232D : FTDevice {
        /// <summary>
        /// The bulk pipes always come from the configuration's first USB interface, whatever
        /// interfaceId is, so the channel reaches the device only through wIndex.
        /// </summary>
        public FT2232D(IFTDeviceInfoNode node, UsbDevice usb, ControlRequest control, int interfaceId)
            : base(node, usb, control) {
            this.InterfaceId = interfaceId;

            usbBulkIn = usb.Configuration.UsbInterfaces[0].BulkInPipes[0];
            usbBulkOut = usb.Configuration.UsbInterfaces[0].BulkOutPipes[0];
        }

        /// <summary>
        /// Passes 10, the size of five 16-bit words, to the shared EEPROM helper.
        /// </summary>
        protected override async Task<uint> GetEepromSize() {
            return await eeprom.GetEepromSize(sizeof(ushort) * 5);
        }

        /// <summary>
        /// CheckDeviceOpen runs on the caller's thread before the task starts. BaudRate is updated
        /// only when the divisor can be computed, and it is set before the transfer, so it holds
        /// the new rate even if the vendor request returns false.
        /// </summary>
        public override IAsyncOperation<bool> SetBaudRateAsync(uint baudRate) {
            CheckDeviceOpen();
            uint wValue = 0;
            uint wIndex = 0;
            return Task.Run(async () => {
                if (CalculateBaudRate(baudRate, ref wValue, ref wIndex)) {
                    // The channel number fills the low bits of wIndex, and CalculateBaudRate sets
                    // only bit 8, so the two do not overlap.
                    wIndex |= (uint)this.InterfaceId;
                    this.BaudRate = baudRate;
                    return await controlRequest.FtVendorRequest(UsbTransferDirection.Out, (byte)VENDOR_REQUEST.SET_BAUD_RATE, wValue, wIndex, 0, null);
                }
                return false;
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Returns false and leaves both outputs untouched when no divisor exists. On success
        /// wValue is overwritten and wIndex is ORed. Example: divisor 26 and subdivisor 5 (binary
        /// 101) give wValue 26 | (1 &lt;&lt; 14) = 0x401A, and wIndex gains 0x100.
        /// </summary>
        bool CalculateBaudRate(uint baudRate, ref uint wValue, ref uint wIndex) {
            uint divisor = 0;
            uint subdivisor = 0;

            if (!CalculateBaudDivisor(baudRate, ref divisor, ref subdivisor)) {
                return false;
            }

            // The low two sub-divisor bits go into wValue bits 14-15 and its bit 2 into wIndex bit
            // 8, above the channel number.
            wIndex = wIndex | ((subdivisor & 0x04) << 6);
            wValue = divisor;
            wValue = wValue | ((subdivisor & 0x03) << 14);

            return true;
        }

        /// <summary>
        /// Rejects ASYNC_BITBANG, CBUS_BITBANG and SYNC_FIFO by returning false, without sending
        /// any USB request. Other modes send the mode in the high byte of wValue and the pin mask
        /// in the low byte. For example, a mode value of 2 with mask 0x0F gives 0x020F.
        /// </summary>
        public override IAsyncOperation<bool> SetBitModeAsync(BitMode mode, byte mask) {
            CheckDeviceOpen();
            uint wValue = 0;
            uint wIndex = 0;
            return Task.Run(async () => {
                if ((mode == BitMode.ASYNC_BITBANG) || (mode == BitMode.CBUS_BITBANG) || (mode == BitMode.SYNC_FIFO)) {
                    return false;
                }

                wValue |= ((uint)mode) << 8;
                wValue |= (mask & 0xffu);
                // wIndex is assigned here, not ORed, so it carries only the channel number.
                wIndex = (uint)this.InterfaceId;
                return await controlRequest.FtVendorRequest(UsbTransferDirection.Out, (byte)VENDOR_REQUEST.SET_BIT_MODE, wValue, wIndex, 0, null);
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Expects at least ten words. Words 0-2 and 4-9 are read, and word 3 is ignored.
        /// </summary>
        protected override IFT_EEPROM ParseEepromData(ushort[] data) {
            var deviceInfo = new Ft2232DEepromData();

            // Bits 0-2 select channel A's mode. Values 0, 1, 2 and 4 map to a mode, and 3, 5, 6
            // and 7 fall back to UART, the same as 0.
            if ((data[0] & Constants.A_DEVICE_INTERFACE) == 0) {
                deviceInfo.A_DeviceInterface = EEPROM.FT2232D.ChannelMode.UART;
            } else if ((data[0] & Constants.A_DEVICE_INTERFACE) == 1) {
                deviceInfo.A_DeviceInterface = EEPROM.FT2232D.ChannelMode.FIFO;
            } else if ((data[0] & Constants.A_DEVICE_INTERFACE) == 2) {
                deviceInfo.A_DeviceInterface = EEPROM.FT2232D.ChannelMode.FIFO_CPU_Target;
            } else if ((data[0] & Constants.A_DEVICE_INTERFACE) == 4) {
                deviceInfo.A_DeviceInterface = EEPROM.FT2232D.ChannelMode.FIFO_OPTO_ISOLATE;
            } else {
                deviceInfo.A_DeviceInterface = EEPROM.FT2232D.ChannelMode.UART;
            }

            if ((data[0] & Constants.A_VCP) == Constants.A_VCP) {
                deviceInfo.A_LoadVCP = true;
            } else {
                deviceInfo.A_LoadVCP = false;
            }

            if ((data[0] & Constants.A_HIGHIO) == Constants.A_HIGHIO) {
                deviceInfo.A_HighIO = true;
            } else {
                deviceInfo.A_HighIO = false;
            }

            // Channel B uses the same bit layout in the high byte, so shifting right by 8 brings
            // its mode bits into the range 0-7.
            if (((data[0] & Constants.B_DEVICE_INTERFACE) >> 8) == 0) {
                deviceInfo.B_DeviceInterface = EEPROM.FT2232D.ChannelMode.UART;
            } else if (((data[0] & Constants.B_DEVICE_INTERFACE) >> 8) == 1) {
                deviceInfo.B_DeviceInterface = EEPROM.FT2232D.ChannelMode.FIFO;
            } else if (((data[0] & Constants.B_DEVICE_INTERFACE) >> 8) == 2) {
                deviceInfo.B_DeviceInterface = EEPROM.FT2232D.ChannelMode.FIFO_CPU_Target;
            } else if (((data[0] & Constants.B_DEVICE_INTERFACE) >> 8) == 4) {
                deviceInfo.B_DeviceInterface = EEPROM.FT2232D.ChannelMode.FIFO_OPTO_ISOLATE;
            } else {
                deviceInfo.B_DeviceInterface = EEPROM.FT2232D.ChannelMode.UART;
            }

            if ((data[0] & Constants.B_VCP) == Constants.B_VCP) {
                deviceInfo.B_LoadVCP = true;
            } else {
                deviceInfo.B_LoadVCP = false;
            }

            if ((data[0] & Constants.B_HIGHIO) == Constants.B_HIGHIO) {
                deviceInfo.B_HighIO = true;
            } else {
                deviceInfo.B_HighIO = false;
            }

            deviceInfo.VendorID = data[1];
            deviceInfo.ProductID = data[2];
            // Words 4 and 5 are decoded by the shared base helpers.
            GetUSBConfig(deviceInfo, data[4]);
            GetDeviceControl(deviceInfo, data[5]);

            // Only exactly 0x0200 counts as USB 2.0, and any other value is treated as USB 1.1.
            if (data[6] == 0x0200) {
                deviceInfo.UsbVersion = EEPROM.UsbVersion.USB_20;
            } else {
                deviceInfo.UsbVersion = EEPROM.UsbVersion.USB_11;
            }

            var ManufacturerOffset = 0;
            var ProductOffset = 0;
            var SerialNumberOffset = 0;

            // The low bytes of words 7-9 are byte addresses of the string descriptors. Halving
            // them gives a word index, and on a 64-word EEPROM 0x80 is removed first. Example: a
            // low byte of 0x94 gives (0x94 - 0x80) / 2 = 10.
            if (eeprom.EepromSize == 64) {
                ManufacturerOffset = ((data[7] & 0xFF) - 0x80) / 2;
                ProductOffset = ((data[8] & 0xFF) - 0x80) / 2;
                SerialNumberOffset = ((data[9] & 0xff) - 0x80) / 2;
            } else {
                ManufacturerOffset = (data[7] & 0xFF) / 2;
                ProductOffset = (data[8] & 0xFF) / 2;
                SerialNumberOffset = (data[9] & 0xff) / 2;
            }

            deviceInfo.Manufacturer = GetStringDescriptor(ManufacturerOffset, data);
            deviceInfo.Product = GetStringDescriptor(ProductOffset, data);
            deviceInfo.SerialNumber = GetStringDescriptor(SerialNumberOffset, data);

            return deviceInfo;
        }

        /// <summary>
        /// Returns null when eeData is not Ft2232DEepromData, and also when any step throws, for
        /// example an index outside an EEPROM that is too small. Otherwise it returns an array of
        /// EepromSize words.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override ushort[] GenerateEepromData(IFT_EEPROM eeData) {
            try {
                var data = new ushort[eeprom.EepromSize];

                var eedata = eeData as Ft2232DEepromData;

                if (eedata == null) {
                    // Incorrect eeprom type
                    return null;
                }
                // byte A
                data[0] = (ushort)eedata.A_DeviceInterface;

                if (eedata.A_HighIO) {
                    data[0] = (ushort)(data[0] | Constants.A_HIGHIO);
                }

                if (eedata.A_LoadVCP) {
                    data[0] = (ushort)(data[0] | Constants.A_VCP);
                }

                // byte B
                data[0] = (ushort)(data[0] | (((ushort)eedata.B_DeviceInterface) << 8));

                if (eedata.B_HighIO) {
                    data[0] = (ushort)(data[0] | Constants.B_HIGHIO);
                }

                if (eedata.B_LoadVCP) {
                    data[0] = (ushort)(data[0] | Constants.B_VCP);
                }

                data[1] = eedata.VendorID;
                data[2] = eedata.ProductID;
                // Word 3 is always written as 0x0500.
                data[3] = 0x0500;

                SetUSBConfig(eedata, ref data[4]);
                SetDeviceControl(eedata, ref data[5]);

                data[6] = (ushort)eedata.UsbVersion;

                int nextAvailableDescriptorOffset;
                // String descriptors are placed from word 0x0B on a TYPE_46 part and from word
                // 0x4B otherwise. SetStringDescriptor writes each pointer into words 7-9 and moves
                // the shared offset past the string it wrote.
                if (eeprom.EepromType == DeviceEEPROM.EEPROM_TYPE.TYPE_46) {
                    nextAvailableDescriptorOffset = 0x0B;
                } else {
                    nextAvailableDescriptorOffset = 0x4B;
                }

                SetStringDescriptor(eedata.Manufacturer, data, 7, ref nextAvailableDescriptorOffset);
                SetStringDescriptor(eedata.Product, data, 8, ref nextAvailableDescriptorOffset);

                // When the serial number is disabled, word 9 stays zero and no serial string is
                // stored.
                if (eedata.SerialNumberEnable) {
                    SetStringDescriptor(eedata.SerialNumber, data, 9, ref nextAvailableDescriptorOffset);
                }

                data[10] = (ushort)(uint)eeprom.EepromType;

                return data;
            }
            catch {
                // Failure
                return null;
            }
        }

        /// <summary>
        /// Bit masks for word 0. Channel A uses the low byte, and channel B repeats the same layout
        /// shifted left by 8.
        /// </summary>
        static class Constants {
            public const ushort A_DEVICE_INTERFACE = 0x0007;
            public const ushort A_VCP = 0x0008;
            public const ushort A_HIGHIO = 0x0010;

            public const ushort B_DEVICE_INTERFACE = 0x0700;
            public const ushort B_VCP = 0x0800;
            public const ushort B_HIGHIO = 0x1000;
        }
    }
}
