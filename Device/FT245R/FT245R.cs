using System;
using Windows.Devices.Usb;
using CALVOLOR.D2xx.WinRT.Device.EEPROM;
using CALVOLOR.D2xx.WinRT.Device.EEPROM.FT232R;
using CALVOLOR.D2xx.WinRT.USB;


namespace CALVOLOR.D2xx.WinRT.Device.FT245R
{
    /// <summary>
    /// Class describing the FT245R device supported by this library.
    /// This class in intended for internal use only and as such is internal.
    /// </summary>
    internal sealed class FT245R
        : FT232R.FT232R
    {
        /// <summary>
        /// Constructs a new FT245R object using the information given by the DeviceInformation 
        /// and native USB device from the library.
        /// </summary>
        /// <param name="devInfo">Device information</param>
        /// <param name="usb">The native USB device object for the CALVOLOR device.</param>
        /// <param name="ctrl">The USB control request handler.</param>
        public FT245R(IFTDeviceInfoNode devInfo, UsbDevice usb, ControlRequest ctrl)
            : base(devInfo, usb, ctrl)
        {
            usbBulkIn = usb.Configuration.UsbInterfaces[0].BulkInPipes[0];
            usbBulkOut = usb.Configuration.UsbInterfaces[0].BulkOutPipes[0];
            // The base constructor already sets both pipes and the size to the same values, so
            // these lines repeat them.
            eeprom.EepromSize = 64;
        }

        /// <summary>
        /// Parses the given input buffer into the FT_EEPROM class with the correct values as read in from the device.
        /// </summary>
        /// <param name="data">A buffer containing the entire contents of the device EEPROM.</param>
        /// <returns>An FT_EEPROM object with the interpreted descriptor values.</returns>
        protected override IFT_EEPROM ParseEepromData(ushort[] data)
        {
            FT245R_EEPROM eeResult = new FT245R_EEPROM();

            // Offset 0x00 - Device configuration 
            if ((data[0] & Constants.HIGH_IO) == Constants.HIGH_IO)
            {
                eeResult.HighIO = true;
            }
            else
            {
                eeResult.HighIO = false;
            }
            // A set LOAD_D2XX bit means LoadVCP is false. The bit and the flag have opposite
            // senses, matching GenerateEepromData.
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

            // Offset 0x0E - Device Descriptor Strings
            int manuOffset = 0;
            int prodOffset = 0;
            int snOffset = 0;

            // Each pointer is a byte address biased by 0x80 and is converted to a word index. For
            // example, 0x98 maps to word 12, the first string word that GenerateEepromData writes.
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
                // Only Ft232REeprom input is accepted. Unlike the parser, this does not check for
                // FT245R_EEPROM, and it returns null both for a wrong type and for any exception.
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

                // Device descriptor offset
                int offset = 12;

                // Store the device descriptor strings
                SetStringDescriptor(eeTemp.Manufacturer, image, 7, ref offset);
                SetStringDescriptor(eeTemp.Product, image, 8, ref offset);
                // When SerialNumberEnable is false, word 9 stays 0.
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
