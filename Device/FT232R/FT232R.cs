using Windows.Devices.Usb;
using Windows.Foundation;
using Windows.Storage.Streams;
using CALVOLOR.D2xx.WinRT.Device.EEPROM;
using CALVOLOR.D2xx.WinRT.Device.EEPROM.FT232R;
using CALVOLOR.D2xx.WinRT.USB;
using System;
using System.Linq;
using System.Threading.Tasks;


namespace CALVOLOR.D2xx.WinRT.Device.FT232R
{
    /// <summary>
    /// Class describing the FT232R device supported by this library.
    /// This class in intended for internal use only and as such is internal.
    /// </summary>
    internal class FT232R
        : FTDevice
    {
        /// <summary>
        /// Constructs a new FT232R object using the information given by the DeviceInformation 
        /// and native USB device from the library.
        /// </summary>
        /// <param name="devInfo">Device information</param>
        /// <param name="usb">The native USB device object for the CALVOLOR device.</param>
        /// <param name="ctrl">The USB control request handler.</param>
        public FT232R(IFTDeviceInfoNode devInfo, UsbDevice usb, ControlRequest ctrl)
            : base(devInfo, usb, ctrl)
        {
            ChipId = new ChipId(eeprom);
            usbBulkIn = usb.Configuration.UsbInterfaces[0].BulkInPipes[0];
            usbBulkOut = usb.Configuration.UsbInterfaces[0].BulkOutPipes[0];
            eeprom.EepromSize = 64;
        }

        /// <summary>
        /// Provides access to the class that represents the chip ID for this device.
        /// </summary>
        public sealed override IChipId ChipId { get; protected set; }

        /// <summary>
        /// Gets the size of the devices internal EEPROM.
        /// </summary>
        /// <returns>The size of the device's EEPROM in bytes.</returns>
        protected override async Task<uint> GetEepromSize()
        {
            // The size reported here comes from the EEPROM helper, not from the EepromSize of 64
            // set in the constructor, so the two can differ.
            return await eeprom.GetEepromSize();
        }

        /// <summary>
        /// Erase the IC EEPROM. Erasing is not supported on this device.
        /// </summary>
        /// <returns>Always false.</returns>
        public override IAsyncOperation<bool> EepromEraseAsync()
        {
            return Task.Run(delegate { return false; }).AsAsyncOperation();
        }

        /// <summary>
        /// Sets the serial data baud rate for both transmit and receive.
        /// </summary>
        /// <param name="baudRate">Baud rate to set</param>
        /// <returns>true if the request succeeds.</returns>
        public override IAsyncOperation<bool> SetBaudRateAsync(uint baudRate)
        {
            CheckDeviceOpen();
            return SetBaudRate(baudRate).AsAsyncOperation();
        }

        /// <summary>
        /// Sets the serial data baud rate. This is used to set both the
        /// transmit and receive bauds to the same value. The class supports
        /// changing the baud rate at runtime, and for non-standard baudrates.
        /// </summary>
        /// <param name="baudRate">Baud rate to set</param>
        /// <returns>true if the request succeeds.</returns>
        private async Task<bool> SetBaudRate(uint baudRate)
        {
            uint wValue = 0;
            uint wIndex = 0;

            if (CalculateBaudRate(baudRate, ref wValue, ref wIndex))
            {
                // BaudRate is recorded before the request is sent, so it holds the new value even
                // when the control transfer fails.
                BaudRate = baudRate;
                return await controlRequest.FtVendorRequest(
                    UsbTransferDirection.Out, (byte)VENDOR_REQUEST.SET_BAUD_RATE, wValue, wIndex);
            }

            return false;
        }

        private bool CalculateBaudRate(uint baudRate, ref uint wValue, ref uint wIndex)
        {
            uint divisor = 0;
            uint encodedDivisor = 0;

            if (!CalculateBaudDivisor(baudRate, ref divisor, ref encodedDivisor))
                return false;

            // Bits 2 and up of the encoded divisor go into wIndex. The low two bits go into bits
            // 14 and 15 of wValue, above the divisor. For example, encodedDivisor 7 gives wIndex
            // |= 1 and wValue |= 3 << 14.
            wIndex |= (encodedDivisor >> 2);
            wValue = divisor;
            wValue |= (encodedDivisor & 3) << 14;
            return true;
        }


        /// <summary>
        /// Sets the devices bit bang control register.
        /// </summary>
        /// <param name="mode">Bitbang mode <see cref='BitMode'/></param>
        /// <param name="mask">Bitmask specifying directions for the lower 8 bits</param>
        /// <returns>true if the request succeeds.</returns>
        public override IAsyncOperation<bool> SetBitModeAsync(BitMode mode, byte mask)
        {
            CheckDeviceOpen();
            uint wValue = 0;
            uint wIndex = 0;

            return Task.Run(async () =>
            {
                // These modes make the request return false without contacting the device.
                if ((mode == BitMode.MPSSE) || (mode == BitMode.MCU_HOST) || (mode == BitMode.FAST_SERIAL)
                    || (mode == BitMode.SYNC_FIFO))
                {
                    return false;
                }

                // Mode goes in the high byte of wValue and the direction mask in the low byte.
                // Mode 1 with mask 0xF0, for example, gives 0x01F0.
                wValue |= (uint)mode << 8;
                wValue |= (uint)(mask & 0xFF);
                wIndex = (uint)InterfaceId;

                return await controlRequest.FtVendorRequest(
                    UsbTransferDirection.Out, (byte)VENDOR_REQUEST.SET_BIT_MODE, wValue, wIndex);
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Writes the given 16-bit data array to the EEPROM at the correct locations.
        /// </summary>
        /// <param name="data">Array of <see cref='ushort'/>. The client must have a buffer large enough
        ///     to hold the parsed EEPROM contents.</param>
        /// <returns>true if the data is successfully programmed, false otherwise</returns>
        /// <remarks>
        /// The last word written is the checksum: 0xAAAA XORed with each preceding word,
        /// rotated one bit left after every word.
        /// </remarks>
        override protected async Task<bool> ProgramEepromDataAsync(ushort[] data)
        {
            ushort checksum = 0xAAAA;
            ushort eeVal = 0;
            ushort offset = 0;
            // The last of the EepromSize words holds the checksum, so the loop writes only the
            // words before it. With EepromSize 64, words 0 to 62 carry data and word 63 gets the
            // checksum. A data array shorter than size words throws IndexOutOfRangeException.
            uint size = (uint)(eeprom.EepromSize-1);
            byte latencyTime = await GetLatencyTimerAsync();
            bool status = true;

            // The latency timer is read first and set to 0x77 for the writes. It is restored
            // afterwards, so a write that throws leaves the timer at 0x77.
            await SetLatencyTimerAsync(0x77);

            for (offset = 0; offset < size; offset++)
            {   
                // A failed data write makes the method return false, as a failed checksum write does.
                status &= await EepromWriteWordAsync(offset, data[offset]);
                eeVal = (ushort)(data[offset] ^ checksum);
                // XOR the word into the running value, then rotate the 16 bits left by one. For
                // example, with data[0] = 0x4000 the start value 0xAAAA becomes 0xEAAA after the
                // XOR and 0xD555 after the rotate.
                checksum = (ushort)((eeVal << 1) | (eeVal >> 15));
            }

            status &= await EepromWriteWordAsync(offset, checksum);

            // A failed restore does not change the return value.
            await SetLatencyTimerAsync(latencyTime);

            return status;
        }

        /// <summary>
        /// Parses the given input buffer into the FT_EEPROM class with the correct values as read in from the device.
        /// </summary>
        /// <param name="data">A buffer containing the entire contents of the device EEPROM.</param>
        /// <returns>An FT_EEPROM object with the interpreted descriptor values.</returns>
        protected override IFT_EEPROM ParseEepromData(ushort[] data)
        {
            Ft232REeprom eeResult = new Ft232REeprom();

            // Offset 0x00 - Device configuration 
            if ((data[0] & Constants.HIGH_IO) == Constants.HIGH_IO)
            {
                eeResult.HighIO = true;
            }
            else
            {
                eeResult.HighIO = false;
            }
            if ((data[0] & Constants.LOAD_D2XX) == Constants.LOAD_D2XX)
            {
                eeResult.LoadVCP = false;
            }
            else
            {
                eeResult.LoadVCP = true;
            }
            if ((data[0] & Constants.EXT_OSC) == Constants.EXT_OSC)
            {
                eeResult.ExternalOscillatorEnable = true;
            }
            else
            {
                eeResult.ExternalOscillatorEnable = false;
            }

            // Offset 0x02 - Vendor ID
            eeResult.VendorID = data[1];

            // Offset 0x04 - Product ID
            eeResult.ProductID = data[2];

            // Offset 0x08 - USB Configuration
            GetUSBConfig(eeResult, data[4]);

            // Offset 0x0A - Device Configuration
            GetDeviceControl(eeResult, data[5]);

            // Device configuration bits
            if ((data[5] & Constants.INVERT_TXD) == Constants.INVERT_TXD)
            {
                eeResult.InvertTXD = true;
            }
            else
            {
                eeResult.InvertTXD = false;
            }
            if ((data[5] & Constants.INVERT_RXD) == Constants.INVERT_RXD)
            {
                eeResult.InvertRXD = true;
            }
            else
            {
                eeResult.InvertRXD = false;
            }
            if ((data[5] & Constants.INVERT_RTS) == Constants.INVERT_RTS)
            {
                eeResult.InvertRTS = true;
            }
            else
            {
                eeResult.InvertRTS = false;
            }
            if ((data[5] & Constants.INVERT_CTS) == Constants.INVERT_CTS)
            {
                eeResult.InvertCTS = true;
            }
            else
            {
                eeResult.InvertCTS = false;
            }
            if ((data[5] & Constants.INVERT_DTR) == Constants.INVERT_DTR)
            {
                eeResult.InvertDTR = true;
            }
            else
            {
                eeResult.InvertDTR = false;
            }
            if ((data[5] & Constants.INVERT_DSR) == Constants.INVERT_DSR)
            {
                eeResult.InvertDSR = true;
            }
            else
            {
                eeResult.InvertDSR = false;
            }
            if ((data[5] & Constants.INVERT_DCD) == Constants.INVERT_DCD)
            {
                    eeResult.InvertDCD = true;
            }
            else
            {
                eeResult.InvertDCD = false;
            }
            if ((data[5] & Constants.INVERT_RI) == Constants.INVERT_RI)
            {
                eeResult.InvertRI = true;
            }
            else
            {
                eeResult.InvertRI = false;
            }

            // Offset 0x14 - CBus mux configuration
            eeResult.CBus0 = (CbusMode)(data[10] & Constants.CBUS_0);
            // The four 4-bit fields of word 10 are CBUS0 to CBUS3, from the low nibble up. Each is
            // shifted down by its nibble position before the cast.
            eeResult.CBus1 = (CbusMode)((data[10] & Constants.CBUS_1) >> 4);
            eeResult.CBus2 = (CbusMode)((data[10] & Constants.CBUS_2) >> 8);
            eeResult.CBus3 = (CbusMode)((data[10] & Constants.CBUS_3) >> 12);
            // CBUS4 sits alone in the low nibble of word 11.
            eeResult.CBus4 = (CbusMode)(data[11] & Constants.CBUS_4);

            // Offset 0x0E - Device Descriptor Strings
            int manuOffset = 0;
            int prodOffset = 0;
            int snOffset = 0;

            // Each pointer's low byte is a byte address biased by 0x80. Subtracting 0x80 and
            // halving gives a word index, so 0x9A maps to word 13. A pointer below 0x80 yields a
            // negative index.
            manuOffset = ((data[0x7] & 0xff) - 0x80) / 2;
            prodOffset = ((data[0x8] & 0xff) - 0x80) / 2;
            snOffset = ((data[0x9] & 0xff) - 0x80) / 2;

            eeResult.Manufacturer = GetStringDescriptor(manuOffset, data);
            eeResult.Product = GetStringDescriptor(prodOffset, data);
            eeResult.SerialNumber = GetStringDescriptor(snOffset, data);
            // The USB version is always set to USB 2.0 here and is not read from the data.
            eeResult.UsbVersion = UsbVersion.USB_20;

            return eeResult;
        }


        /// <summary>
        /// Takes the given data structure, verifies it, and converts it into an array of UInt16
        /// ready to be passed to the FT EEPROM.
        /// </summary>
        /// <param name="eeData">The EEPROM data structure.</param>
        /// <returns>An UInt16 array containing the data, or null if the data descriptor is invalid.</returns>
        protected override ushort[] GenerateEepromData(IFT_EEPROM eeData)
        {
            // Create a new disk image to write to the device
            try
            {
                // Only Ft232REeprom input is accepted. Any other type returns null, as does any
                // exception thrown while the image is built.
                if (!(eeData is Ft232REeprom))
                    return null;

                Ft232REeprom eeTemp = eeData as Ft232REeprom;

                // Create an image of the EEPROM that is the same size as the EEPROM.
                ushort[] image = new ushort[eeprom.EepromSize];

                // First the device deviceControl
                image[0] = 0x4000;

                if (eeTemp.HighIO)
                {
                    image[0] |= Constants.HIGH_IO;
                }
                if (!eeTemp.LoadVCP)
                {
                    image[0] |= Constants.LOAD_D2XX;
                }
                if (eeTemp.ExternalOscillatorEnable)
                {
                    image[0] |= Constants.EXT_OSC;
                }

                // Next the vendor ID
                image[1] = eeTemp.VendorID;

                // Next the product ID
                image[2] = eeTemp.ProductID;

                // The device version
                image[3] = 0x0600;

                // then the USB configuration flags
                SetUSBConfig(eeTemp, ref image[4]);

                // then the device control
                SetDeviceControl(eeTemp, ref image[5]);

                // Device configuration bits
                if (eeTemp.InvertTXD)
                {
                    image[5] |= Constants.INVERT_TXD;
                }
                if (eeTemp.InvertRXD)
                {
                    image[5] |= Constants.INVERT_RXD;
                }
                if (eeTemp.InvertDTR)
                {
                    image[5] |= Constants.INVERT_DTR;
                }
                if (eeTemp.InvertDSR)
                {
                    image[5] |= Constants.INVERT_DSR;
                }
                if (eeTemp.InvertCTS)
                {
                    image[5] |= Constants.INVERT_CTS;
                }
                if (eeTemp.InvertRTS)
                {
                    image[5] |= Constants.INVERT_RTS;
                }
                if (eeTemp.InvertRI)
                {
                    image[5] |= Constants.INVERT_RI;
                }
                if (eeTemp.InvertDCD)
                {
                    image[5] |= Constants.INVERT_DCD;
                }

                // CBus mux configuration
                image[10] = (ushort)(eeTemp.CBus0);
                image[10] |= (ushort)((ushort)eeTemp.CBus1 << 4);
                image[10] |= (ushort)((ushort)eeTemp.CBus2 << 8);
                image[10] |= (ushort)((ushort)eeTemp.CBus3 << 12);
                // Each CbusMode is assumed to fit in 4 bits. A larger value would spill into the
                // next field, or be cut off by the 16-bit cast.
                image[11] = (ushort)(eeTemp.CBus4);

                // Device descriptor offset
                int offset = 12;

                // Store the device descriptor strings
                SetStringDescriptor(eeTemp.Manufacturer, image, 7, ref offset);
                SetStringDescriptor(eeTemp.Product, image, 8, ref offset);
                // When SerialNumberEnable is false, word 9 stays 0, and the parser would then
                // compute a negative serial-number offset.
                if (eeTemp.SerialNumberEnable)
                {
                    SetStringDescriptor(eeTemp.SerialNumber, image, 9, ref offset);
                }

                return image;
            }
            catch { }

            return null;
        }
        /// <summary>
        /// Constants specific to this device
        /// </summary>
        private static class Constants
        {
            /// <summary>
            /// External oscillator enabled.
            /// </summary>
            public const UInt16 EXT_OSC = 0x02;

            /// <summary>
            /// Device is HIGH_IO type.
            /// </summary>
            public const UInt16 HIGH_IO = 0x04;

            /// <summary>
            /// Device will show up as D2xx port.
            /// </summary>
            public const UInt16 LOAD_D2XX = 0x08;

            /// <summary>
            /// TX signal will be inverted.
            /// </summary>
            public const UInt16 INVERT_TXD = 0x0100;

            /// <summary>
            /// RX signal will be inverted.
            /// </summary>
            public const UInt16 INVERT_RXD = 0x0200;

            /// <summary>
            /// RTS will be inverted.
            /// </summary>
            public const UInt16 INVERT_RTS = 0x0400;

            /// <summary>
            /// CTS will be inverted.
            /// </summary>
            public const UInt16 INVERT_CTS = 0x0800;

            /// <summary>
            /// DTR will be inverted.
            /// </summary>
            public const UInt16 INVERT_DTR = 0x1000;

            /// <summary>
            /// DSR will be inverted.
            /// </summary>
            public const UInt16 INVERT_DSR = 0x2000;

            /// <summary>
            /// DCD will be inverted.
            /// </summary>
            public const UInt16 INVERT_DCD = 0x4000;

            /// <summary>
            /// RI will be inverted.
            /// </summary>
            public const UInt16 INVERT_RI = 0x8000;

            /// <summary>
            /// CBUS 0, lowest 4 bits.
            /// </summary>
            public const UInt16 CBUS_0 = 0x000F;

            /// <summary>
            /// CBUS 1, second 4 bits.
            /// </summary>
            public const UInt16 CBUS_1 = 0x00F0;

            /// <summary>
            /// CBUS 2, third 4 bits.
            /// </summary>
            public const UInt16 CBUS_2 = 0x0F00;

            /// <summary>
            /// CBUS 3, fourth 4 bits.
            /// </summary>
            public const UInt16 CBUS_3 = 0xF000;

            /// <summary>
            /// CBUS 4, lowest 4 bits of the following word.
            /// </summary>
            public const UInt16 CBUS_4 = 0x000F;
        }
    }
}
