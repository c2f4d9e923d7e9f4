using CALVOLOR.D2xx.WinRT.Device.EEPROM;
using CALVOLOR.D2xx.WinRT.Device.EEPROM.FT4232H;
using CALVOLOR.D2xx.WinRT.USB;
using System;
using Windows.Devices.Usb;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace CALVOLOR.D2xx.WinRT.Device.FT4232H
{
    #region CLASSES

    /// <summary>
    /// This class implements the protocol to exchange with devices containing four independent ports
    /// </summary>
    sealed class FT4232H : FTHiSpeedDevice
    {
        #region CONSTRUCTORS

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="node">The device info node containing the meta data of the device.</param>
        /// <param name="usb">The usb device associated with the node.</param>
        /// <param name="control">The control request object associated to the usb device.</param>
        /// <param name="interfaceId">The interface Id correponding to the port.</param>
        public FT4232H(IFTDeviceInfoNode node, UsbDevice usb, ControlRequest control, int interfaceId)
            : base(node, usb, control)
        {
            InterfaceId = interfaceId;
        }

        #endregion

        #region PROTECTED METHODS

        /// <summary>
        /// Retrieves the eeprom size.
        /// </summary>
        protected override async System.Threading.Tasks.Task<uint> GetEepromSize()
        {
            // The argument 12 is passed to the shared size probe; the probe itself decides how it
            // is used, and its result sets EepromSize, which the string offset math in
            // ParseEepromData and the array length in GenerateEepromData both depend on.
            return await eeprom.GetEepromSize(12);
        }

        /// <summary>
        /// Sets the operating mode for a port.
        /// </summary>
        /// <param name="mode">The communication mode.</param>
        /// <param name="mask">The bitmask.</param>
        /// <returns>Returns true if the mask is successfully set, false otherwise.</returns>
        public override IAsyncOperation<bool> SetBitModeAsync(BitMode mode, byte mask)
        {
            // Checked before the task is started so a closed device fails on the caller's thread
            // rather than inside the returned operation.
            CheckDeviceOpen();

            uint wValue = 0;
            uint wIndex = 0;

            return System.Threading.Tasks.Task.Run(async () =>
            {
                // These three modes are rejected without any USB traffic; the caller only sees
                // false, the same result as a failed control request.
                if ((mode == BitMode.FAST_SERIAL) || (mode == BitMode.CBUS_BITBANG) || (mode == BitMode.SYNC_FIFO))
                {
                    return false;
                }

                // The mode goes in the high byte of wValue and the mask in the low byte, e.g. mode
                // 0x02 with mask 0xF0 gives wValue 0x02F0.
                wValue |= ((uint)mode << 8);
                wValue |= (mask & 0x00ffu);
                // wIndex selects the port, so each instance only changes the bit mode of its own
                // interface.
                wIndex = (uint)InterfaceId;

                // The SET_BIT_MODE request carries no data stage; its success flag is the method's result.
                return await controlRequest.FtVendorRequest(UsbTransferDirection.Out, (byte)VENDOR_REQUEST.SET_BIT_MODE, wValue, wIndex, 0, null).AsTask().ConfigureAwait(false);
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Translates the device specific data into a generic format
        /// </summary>
        /// <param name="data">internal device specific structure that contains eeprom information</param>
        /// <returns></returns>
        protected override IFT_EEPROM ParseEepromData(ushort[] data)
        {
            // Any exception, such as an index past the end of a short data array, makes the whole
            // parse return null instead of a partly filled record.
            try
            {
                var info = new Ft4232HEepromData();

                // A_VCP = 1 if VCPenabled for A format
                info.A_LoadVCP = (((data[0] & Constants.A_VCP) == Constants.A_VCP) ? true : false);

                // B_VCP = 1 if VCPenabled for B format
                info.B_LoadVCP = (((data[0] & Constants.B_VCP) == Constants.B_VCP) ? true : false);

                // C_VCP = 1 if VCPenabled for C format
                info.C_LoadVCP = (((data[0] & Constants.C_VCP) == Constants.C_VCP) ? true : false);

                // D_VCP = 1 if VCPenabled for D format
                info.D_LoadVCP = (((data[0] & Constants.D_VCP) == Constants.D_VCP) ? true : false);

                // VendorID
                info.VendorID = data[1];

                // ProductID
                info.ProductID = data[2];

                // Get USB config
                GetUSBConfig(info, data[4]);

                // Get Device control
                GetDeviceControl(info, data[5]);

                // A_RI_RS485_TXDEN = 1 if RI/RS485mode enabled for A format
                info.A_RI_RS485_TXDEN = (((data[5] & Constants.A_TXDEN) == Constants.A_TXDEN) ? true : false);

                // B_RI_RS485_TXDEN = 1 if RI/RS485mode enabled for B format
                info.B_RI_RS485_TXDEN = (((data[5] & Constants.B_TXDEN) == Constants.B_TXDEN) ? true : false);

                // C_RI_RS485_TXDEN = 1 if RI/RS485mode enabled for C format
                info.C_RI_RS485_TXDEN = (((data[5] & Constants.C_TXDEN) == Constants.C_TXDEN) ? true : false);

                // D_RI_RS485_TXDEN = 1 if RI/RS485mode enabled for D format
                info.D_RI_RS485_TXDEN = (((data[5] & Constants.D_TXDEN) == Constants.D_TXDEN) ? true : false);

                // A_DBUS_DriveCurrent = 00-> 4mA ; 01-> 8mA ; 10-> 12mA ; 11-> 16mA
                switch (data[6] & Constants.A_DRIVE_CURRENT)
                {
                    // The two drive current bits map 0..3 to 4, 8, 12 and 16 mA; since the masked
                    // value can only be 0..3, one case always matches.
                    case 0x00:
                        info.A_DriveCurrent = PinDriveCurrent.DRIVE_4mA;
                        break;
                    case 0x01:
                        info.A_DriveCurrent = PinDriveCurrent.DRIVE_8mA;
                        break;
                    case 0x02:
                        info.A_DriveCurrent = PinDriveCurrent.DRIVE_12mA;
                        break;
                    case 0x03:
                        info.A_DriveCurrent = PinDriveCurrent.DRIVE_16mA;
                        break;
                }

                // A_SlowSlew = 0-> no slow slew ; 1-> slew rate
                info.A_SlowSlew = (((data[6] & Constants.A_SLEW_RATE) == Constants.A_SLEW_RATE) ? true : false);

                // A_SchmittInput = 0-> no Schmitt input ; 1-> Schmitt input
                info.A_SchmittInput = (((data[6] & Constants.A_SCHMITT) == Constants.A_SCHMITT) ? true : false);

                // B_DBUS_DriveCurrent = 00-> 4mA ; 01-> 8mA ; 10-> 12mA ; 11-> 16mA
                switch ((data[6] & Constants.B_DRIVE_CURRENT) >> 4)
                {
                    // The B field sits in bits 4 and 5, so the shift by 4 brings it to 0..3, e.g.
                    // 0x0020 becomes 2 and 12 mA.
                    case 0x00:
                        info.B_DriveCurrent = PinDriveCurrent.DRIVE_4mA;
                        break;
                    case 0x01:
                        info.B_DriveCurrent = PinDriveCurrent.DRIVE_8mA;
                        break;
                    case 0x02:
                        info.B_DriveCurrent = PinDriveCurrent.DRIVE_12mA;
                        break;
                    case 0x03:
                        info.B_DriveCurrent = PinDriveCurrent.DRIVE_16mA;
                        break;
                }

                // B_SlowSlew = 0-> no slow slew ; 1-> slew rate
                info.B_SlowSlew = (((data[6] & Constants.B_SLEW_RATE) == Constants.B_SLEW_RATE) ? true : false);

                // B_SchmittInput = 0-> no Schmitt input ; 1-> Schmitt input
                info.B_SchmittInput = (((data[6] & Constants.B_SCHMITT) == Constants.B_SCHMITT) ? true : false);

                // C_DBUS_DriveCurrent = 00-> 4mA ; 01-> 8mA ; 10-> 12mA ; 11-> 16mA
                switch ((data[6] & Constants.C_DRIVE_CURRENT) >> 8)
                {
                    // The C field sits in bits 8 and 9 and is shifted down by 8 before the same
                    // mapping.
                    case 0x00:
                        info.C_DriveCurrent = PinDriveCurrent.DRIVE_4mA;
                        break;
                    case 0x01:
                        info.C_DriveCurrent = PinDriveCurrent.DRIVE_8mA;
                        break;
                    case 0x02:
                        info.C_DriveCurrent = PinDriveCurrent.DRIVE_12mA;
                        break;
                    case 0x03:
                        info.C_DriveCurrent = PinDriveCurrent.DRIVE_16mA;
                        break;
                }

                // C_SlowSlew = 0-> no slow slew ; 1-> slew rate
                info.C_SlowSlew = (((data[6] & Constants.C_SLEW_RATE) == Constants.C_SLEW_RATE) ? true : false);

                // C_SchmittInput = 0-> no Schmitt input ; 1-> Schmitt input
                info.C_SchmittInput = (((data[6] & Constants.C_SCHMITT) == Constants.C_SCHMITT) ? true : false);

                // D_DBUS_DriveCurrent = 00-> 4mA ; 01-> 8mA ; 10-> 12mA ; 11-> 16mA
                switch ((data[6] & Constants.D_DRIVE_CURRENT) >> 12)
                {
                    // The D field sits in bits 12 and 13 and is shifted down by 12 before the same
                    // mapping.
                    case 0x00:
                        info.D_DriveCurrent = PinDriveCurrent.DRIVE_4mA;
                        break;
                    case 0x01:
                        info.D_DriveCurrent = PinDriveCurrent.DRIVE_8mA;
                        break;
                    case 0x02:
                        info.D_DriveCurrent = PinDriveCurrent.DRIVE_12mA;
                        break;
                    case 0x03:
                        info.D_DriveCurrent = PinDriveCurrent.DRIVE_16mA;
                        break;
                }

                // D_SlowSlew = 0-> no slow slew ; 1-> slew rate
                info.D_SlowSlew = (((data[6] & Constants.D_SLEW_RATE) == Constants.D_SLEW_RATE) ? true : false);

                // D_SchmittInput = 0-> no Schmitt input ; 1-> Schmitt input
                info.D_SchmittInput = (((data[6] & Constants.D_SCHMITT) == Constants.D_SCHMITT) ? true : false);

                int s = 0, t = 0, ss = 0;

                // In a 64 word memory the stored descriptor pointers carry 0x80 in their low byte,
                // which is removed before halving; e.g. 0x9A gives (0x9A - 0x80) / 2 = 13. Larger
                // memories store the plain byte address, so 0x9A gives word 77.
                if (eeprom.EepromSize == 64)
                {
                    // ManufacturerStringDescriptorOffset
                    s = (((data[7] & 0x00FF) - 0x80) / 2);

                    // ProductStringDescriptorOffset
                    t = (((data[8] & 0x00FF) - 0x80) / 2);

                    // SerialNumberStringDescriptorOffset
                    ss = (((data[9] & 0x00FF) - 0x80) / 2);
                }
                else
                {
                    // ManufacturerStringDescriptorOffset
                    s = ((data[7] & 0x00FF) / 2);

                    // ProductStringDescriptorOffset
                    t = ((data[8] & 0x00FF) / 2);

                    // SerialNumberStringDescriptorOffset
                    ss = ((data[9] & 0x00FF) / 2);
                }

                // Each pointer is a word index into data, so a pointer past the array end throws
                // and the catch returns null.
                info.Manufacturer = GetStringDescriptor(s, data);
                info.Product = GetStringDescriptor(t, data);
                info.SerialNumber = GetStringDescriptor(ss, data);

                // Always reported as USB 2.0; no word of the memory is read for it.
                info.UsbVersion = UsbVersion.USB_20;

                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Translates generic information of EEPROM into a device specific format.
        /// </summary>
        /// <param name="eeData"></param>
        /// <returns></returns>
        protected override ushort[] GenerateEepromData(IFT_EEPROM eeData)
        {
            try
            {
                // Only Ft4232HEepromData is accepted; any other implementation of IFT_EEPROM yields null
                // without touching the device.
                var data = eeData as Ft4232HEepromData;

                if (data == null)
                {
                    return null;
                }

                // The array length follows the detected memory size, so words not set below stay
                // zero.
                var arr = new ushort[eeprom.EepromSize];

                #region PART I : USER CONFIG AREA

                // Word 0 is reset before the VCP flags are ORed in, so no bits from an earlier
                // layout survive.
                arr[0] = 0x0000;

                // A_VCP = 1 if VCPenabled for A format
                if (data.A_LoadVCP == true)
                {
                    arr[0] |= Constants.A_VCP;
                }

                // B_VCP = 1 if VCPenabled for B format
                if (data.B_LoadVCP == true)
                {
                    arr[0] |= Constants.B_VCP;
                }

                // C_VCP = 1 if VCPenabled for C format
                if (data.C_LoadVCP == true)
                {
                    arr[0] |= Constants.C_VCP;
                }

                // D_VCP = 1 if VCPenabled for D format
                if (data.D_LoadVCP == true)
                {
                    arr[0] |= Constants.D_VCP;
                }

                // VendorID
                arr[1] = data.VendorID;

                // ProductID
                arr[2] = data.ProductID;

                // PDN = 1 always
                arr[3] = 0x800;

                // Set USB config
                SetUSBConfig(data, ref arr[4]);

                // Set Device control
                SetDeviceControl(data, ref arr[5]);

                // A_RI_RS485_TXDEN = 1 if RI/RS485mode enabled for A format
                if (data.A_RI_RS485_TXDEN == true)
                {
                    arr[5] |= Constants.A_TXDEN;
                }

                // B_RI_RS485_TXDEN = 1 if RI/RS485mode enabled for B format
                if (data.B_RI_RS485_TXDEN == true)
                {
                    arr[5] |= Constants.B_TXDEN;
                }

                // C_RI_RS485_TXDEN = 1 if RI/RS485mode enabled for C format
                if (data.C_RI_RS485_TXDEN == true)
                {
                    arr[5] |= Constants.C_TXDEN;
                }

                // D_RI_RS485_TXDEN = 1 if RI/RS485mode enabled for D format
                if (data.D_RI_RS485_TXDEN == true)
                {
                    arr[5] |= Constants.D_TXDEN;
                }

                // A_DBUS_DriveCurrent = 00-> 4mA ; 01-> 8mA ; 10-> 12mA ; 11-> 16mA
                arr[6] |= (ushort)data.A_DriveCurrent;

                // A_SlowSlew = 0-> no slow slew ; 1-> slew rate
                if (data.A_SlowSlew == true)
                {
                    arr[6] |= Constants.A_SLEW_RATE;
                }

                // A_SchmittInput = 0-> no Schmitt input ; 1-> Schmitt input
                if (data.A_SchmittInput == true)
                {
                    arr[6] |= Constants.A_SCHMITT;
                }

                // B_DBUS_DriveCurrent = 00-> 4mA ; 01-> 8mA ; 10-> 12mA ; 11-> 16mA
                arr[6] |= (ushort)((ushort)data.B_DriveCurrent << 4);

                // B_SlowSlew = 0-> no slow slew ; 1-> slew rate
                if (data.B_SlowSlew == true)
                {
                    arr[6] |= Constants.B_SLEW_RATE;
                }

                // B_SchmittInput = 0-> no Schmitt input ; 1-> Schmitt input
                if (data.B_SchmittInput == true)
                {
                    arr[6] |= Constants.B_SCHMITT;
                }

                // C_DBUS_DriveCurrent = 00-> 4mA ; 01-> 8mA ; 10-> 12mA ; 11-> 16mA
                arr[6] |= (ushort)((ushort)data.C_DriveCurrent << 8);

                // C_SlowSlew = 0-> no slow slew ; 1-> slew rate
                if (data.C_SlowSlew == true)
                {
                    arr[6] |= Constants.C_SLEW_RATE;
                }

                // C_SchmittInput = 0-> no Schmitt input ; 1-> Schmitt input
                if (data.C_SchmittInput == true)
                {
                    arr[6] |= Constants.C_SCHMITT;
                }

                // D_DBUS_DriveCurrent = 00-> 4mA ; 01-> 8mA ; 10-> 12mA ; 11-> 16mA
                arr[6] |= (ushort)((ushort)data.D_DriveCurrent << 12);

                // D_SlowSlew = 0-> no slow slew ; 1-> slew rate
                if (data.D_SlowSlew == true)
                {
                    arr[6] |= Constants.D_SLEW_RATE;
                }

                // D_SchmittInput = 0-> no Schmitt input ; 1-> Schmitt input
                if (data.D_SchmittInput == true)
                {
                    arr[6] |= Constants.D_SCHMITT;
                }

                // USB string descriptors
                int strOffset = 0;
                // String data starts at word 0x0D for the TYPE_46 memory and at 0x4D otherwise;
                // strOffset is advanced by each call so the three strings are packed one after
                // another.
                if (eeprom.EepromType == DeviceEEPROM.EEPROM_TYPE.TYPE_46)
                {
                    strOffset = 0x0D;
                }
                else
                {
                    strOffset = 0x4D;
                }

                SetStringDescriptor(data.Manufacturer, arr, 7, ref strOffset);

                SetStringDescriptor(data.Product, arr, 8, ref strOffset);

                // With serial numbers disabled, word 9 keeps zero and no serial string is stored.
                if (data.SerialNumberEnable)
                {
                    SetStringDescriptor(data.SerialNumber, arr, 9, ref strOffset);
                }

                // The memory type code is written to word 12 so the next read can recognise the
                // layout.
                arr[12] = (ushort)eeprom.EepromType;

                #endregion

                return arr;
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region CLASSES

        /// <summary>
        /// Class containing the addresses needed for the area defined
        /// by this protocol of the EEPROM
        /// </summary>
        static class Constants
        {
            /// <summary>
            /// VCP flags for ports A and C are in the low byte of word 0 and for B and D in the
            /// high byte, so the letters are not in bit order.
            /// </summary>
            public const ushort A_VCP = 8;

            public const ushort C_VCP = 128;

            public const ushort B_VCP = 2048;

            public const ushort D_VCP = 32768;

            public const ushort A_TXDEN = 4096;

            public const ushort B_TXDEN = 8192;

            public const ushort C_TXDEN = 16384;

            /// <summary>
            /// D_TXDEN, D_VCP and D_SCHMITT share the value 32768 but apply to different words: 5,
            /// 0 and 6.
            /// </summary>
            public const ushort D_TXDEN = 32768;

            /// <summary>
            /// In word 6 each port owns a four bit group: two drive current bits, then slew, then
            /// Schmitt; A uses bits 0..3, B 4..7, C 8..11, D 12..15.
            /// </summary>
            public const ushort A_DRIVE_CURRENT = 3;    // bit 0 & 1

            public const ushort A_SLEW_RATE = 4;

            public const ushort A_SCHMITT = 8;

            public const ushort B_DRIVE_CURRENT = 48;   // bit 4 & 5

            public const ushort B_SLEW_RATE = 64;

            public const ushort B_SCHMITT = 128;

            public const ushort C_DRIVE_CURRENT = 768;  // bit 8 & 9

            public const ushort C_SLEW_RATE = 1024;

            public const ushort C_SCHMITT = 2048;

            public const ushort D_DRIVE_CURRENT = 12288;    // bit 12 & 13

            public const ushort D_SLEW_RATE = 16384;

            public const ushort D_SCHMITT = 32768;
        }
        #endregion
    }

    #endregion
}
