/*
 * Converts between an FT2232H EEPROM image, held as an array of 16-bit words, and an
 * Ft2232HEepromData object, and sends the vendor request that sets a channel's bit mode. Both
 * EEPROM methods share one word layout: word 0 packs both channels' interface and VCP settings,
 * words 1 and 2 hold the vendor and product IDs, word 6 packs pin drive settings, and words 7 to 9
 * point at the string descriptors. Both also read the shared eeprom object: parsing uses its
 * EepromSize to turn string pointers into word offsets, and generation uses EepromSize and
 * EepromType to size the array and place the strings, so those values must be set first.
 * InterfaceId, set once in the constructor, picks the channel for every bit-mode request.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Windows.Devices.Usb;
using Windows.Foundation;
using CALVOLOR.D2xx.WinRT.Device.EEPROM;
using CALVOLOR.D2xx.WinRT.Device.EEPROM.FT2232H;
using CALVOLOR.D2xx.WinRT.USB;

namespace CALVOLOR.D2xx.WinRT.Device.FT2232H
{
    internal sealed class FT2232H : FTHiSpeedDevice
    {
        /// <summary>
        /// The interface number is kept for the object's lifetime; SetBitModeAsync sends it as
        /// wIndex and uses it to decide whether SYNC_FIFO is allowed.
        /// </summary>
        public FT2232H(IFTDeviceInfoNode node, UsbDevice usb, ControlRequest control, int interfaceId) : base(node, usb, control)
        {
            InterfaceId = interfaceId;
        }

        protected override async Task<uint> GetEepromSize()
        {
            return await eeprom.GetEepromSize(12);
        }

        /// <summary>
        /// Checks that the device is open before starting work. The result is false when the mode
        /// is not allowed for this channel; otherwise it is the outcome of the SET_BIT_MODE request.
        /// </summary>
        public override IAsyncOperation<bool> SetBitModeAsync(BitMode mode, byte mask)
        {
            // This runs on the caller's thread before any task is started, so the open check
            // happens at call time rather than inside the returned operation.
            CheckDeviceOpen();

            uint wValue = 0;
            uint wIndex = 0;

            return Task.Run(async () =>
            {
                // Because && binds tighter than ||, CBUS_BITBANG is refused on every channel,
                // while SYNC_FIFO is refused only when InterfaceId is not 1.
                if (mode == BitMode.CBUS_BITBANG || mode == BitMode.SYNC_FIFO && InterfaceId !=1)
                    return false;

                // The mode goes in the high byte of wValue and the mask in the low byte. For
                // example, a mode whose value is 0x02 with mask 0xF0 gives wValue 0x02F0.
                wValue |= ((uint)mode) << 8;
                wValue |= (uint)(mask & 0xFF);
                wIndex = (uint)InterfaceId;

                // The operation's result is whatever boolean the control request reports for this
                // SET_BIT_MODE transfer.
                return await controlRequest.FtVendorRequest(UsbTransferDirection.Out, (byte)VENDOR_REQUEST.SET_BIT_MODE, wValue, wIndex);
            }).AsAsyncOperation();
        }

        #region Eeprom Parsing

        protected override IFT_EEPROM ParseEepromData(ushort[] data)
        {
            Ft2232HEepromData e = new Ft2232HEepromData();

            // Bits 0-2 hold channel A's interface type. Codes 3 and 5-7 have no case and fall back
            // to UART.
            switch(data[0] & Constants.A_DEVICE_INTERFACE)
            {
                case 0x00:
                default:
                    e.A_DeviceInterface = EEPROM.FT2232H.ChannelMode.UART;
                    break;
                case 0x01:
                    e.A_DeviceInterface = EEPROM.FT2232H.ChannelMode.FIFO;
                    break;
                case 0x02:
                    e.A_DeviceInterface = EEPROM.FT2232H.ChannelMode.FIFO_CPU_Target;
                    break;
                case 0x04:
                    e.A_DeviceInterface = EEPROM.FT2232H.ChannelMode.FIFO_OPTO_ISOLATE;
                    break;
            }

            // Bit 3 of word 0 turns on VCP loading for channel A.
            if((data[0] & Constants.A_VCP) == 0x08)
            {
                e.A_LoadVCP = true;
            }
            else
            {
                e.A_LoadVCP = false;
            }

            // The B-channel field is compared unshifted, so the cases are 0x000 to 0x400 rather
            // than 0 to 4. Values outside the mask fall to UART through the default.
            switch(data[0] & Constants.B_DEVICE_INTERFACE)
            {
                case 0x000:
                default:
                    e.B_DeviceInterface = EEPROM.FT2232H.ChannelMode.UART;
                    break;
                case 0x100:
                    e.B_DeviceInterface = EEPROM.FT2232H.ChannelMode.FIFO;
                    break;
                case 0x200:
                    e.B_DeviceInterface = EEPROM.FT2232H.ChannelMode.FIFO_CPU_Target;
                    break;
                case 0x400:
                    e.B_DeviceInterface = EEPROM.FT2232H.ChannelMode.FIFO_OPTO_ISOLATE;
                    break;
            }

            // Bit 11 of word 0 is channel B's VCP flag, the same layout as channel A's shifted up
            // by 8.
            if((data[0] & Constants.B_VCP) == 0x0800)
            {
                e.B_LoadVCP = true;
            }
            else
            {
                e.B_LoadVCP = false;
            }

            // Bit 15 of word 0 holds the DBUS7 suspend flag.
            if((data[0] & Constants.SUSPEND_DBUS7) == 0x8000)
            {
                e.SuspendDBus7 = true;
            }
            else
            {
                e.SuspendDBus7 = false;
            }

            // Words 1 and 2 are copied unchanged. Word 3 is not read here.
            e.VendorID = data[1];
            e.ProductID = data[2];

            // Words 4 and 5 are decoded by helpers, which fill the USB configuration and device
            // control fields of e.
            GetUSBConfig(e, data[4]);
            GetDeviceControl(e, data[5]);

            // Word 6 holds four 4-bit groups for AC, AD, BC and BD at shifts 0, 4, 8 and 12. Each
            // group has 2 bits of drive current, a slew bit and a Schmitt bit. The 2-bit field can
            // only be 0 to 3, so every value has a case. For example, 0x0025 gives AC drive
            // current 1 (8mA) with slow slew, and AD drive current 2 (12mA).
            switch(data[6] & Constants.AC_DRIVE_CURRENT)
            {
                case 0x00:
                    e.AC_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_4mA;
                    break;
                case 0x01:
                    e.AC_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_8mA;
                    break;
                case 0x02:
                    e.AC_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_12mA;
                    break;
                case 0x03:
                    e.AC_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_16mA;
                    break;
            }

            if((data[6] & Constants.AC_SLEW_RATE) == 0x04)
            {
                e.AC_SlowSlew = true;
            }
            else
            {
                e.AC_SlowSlew = false;
            }

            if((data[6] & Constants.AC_SCHMITT) == 0x08)
            {
                e.AC_SchmittInput = true;
            }
            else
            {
                e.AC_SchmittInput = false;
            }

            // The shift brings the AD field down to 0 to 3 so it can share case values with AC.
            switch ((data[6] & Constants.AD_DRIVE_CURRENT) >> 4)
            {
                case 0x00:
                    e.AD_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_4mA;
                    break;
                case 0x01:
                    e.AD_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_8mA;
                    break;
                case 0x02:
                    e.AD_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_12mA;
                    break;
                case 0x03:
                    e.AD_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_16mA;
                    break;
            }

            if ((data[6] & Constants.AD_SLEW_RATE) == 0x40)
            {
                e.AD_SlowSlew = true;
            }
            else
            {
                e.AD_SlowSlew = false;
            }

            if ((data[6] & Constants.AD_SCHMITT) == 0x80)
            {
                e.AD_SchmittInput = true;
            }
            else
            {
                e.AD_SchmittInput = false;
            }

            switch ((data[6] & Constants.BC_DRIVE_CURRENT) >> 8)
            {
                case 0x00:
                    e.BC_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_4mA;
                    break;
                case 0x01:
                    e.BC_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_8mA;
                    break;
                case 0x02:
                    e.BC_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_12mA;
                    break;
                case 0x03:
                    e.BC_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_16mA;
                    break;
            }

            if ((data[6] & Constants.BC_SLEW_RATE) == 0x0400)
            {
                e.BC_SlowSlew = true;
            }
            else
            {
                e.BC_SlowSlew = false;
            }

            if ((data[6] & Constants.BC_SCHMITT) == 0x0800)
            {
                e.BC_SchmittInput = true;
            }
            else
            {
                e.BC_SchmittInput = false;
            }

            switch ((data[6] & Constants.BD_DRIVE_CURRENT) >> 12)
            {
                case 0x00:
                    e.BD_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_4mA;
                    break;
                case 0x01:
                    e.BD_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_8mA;
                    break;
                case 0x02:
                    e.BD_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_12mA;
                    break;
                case 0x03:
                    e.BD_DriveCurrent = EEPROM.FT2232H.InternalDriveCurrent.DRIVE_16mA;
                    break;
            }

            if ((data[6] & Constants.BD_SLEW_RATE) == 0x4000)
            {
                e.BD_SlowSlew = true;
            }
            else
            {
                e.BD_SlowSlew = false;
            }

            if ((data[6] & Constants.BD_SCHMITT) == 0x8000)
            {
                e.BD_SchmittInput = true;
            }
            else
            {
                e.BD_SchmittInput = false;
            }
            
            // The low bytes of words 7 to 9 are byte addresses, and halving them gives word
            // indexes into data. With a 64-word EEPROM, 128 is subtracted first: a stored byte
            // 0x9A (154) gives (154 - 128) / 2 = 13. Any other size uses the byte directly, so
            // 0x1A (26) gives 13.
            int manufacturerOffset = 0, productOffset = 0, serialOffset = 0;

            if (eeprom.EepromSize == 64)
            {
                manufacturerOffset = ((data[7] & 0xFF) - 128) / 2;
                productOffset = ((data[8] & 0xFF) - 128) / 2;
                serialOffset = ((data[9] & 0xFF) - 128) / 2;
            }
            else
            {
                manufacturerOffset = (data[7] & 0xFF) / 2;
                productOffset = (data[8] & 0xFF) / 2;
                serialOffset = (data[9] & 0xFF) / 2;
            }

            e.Manufacturer = GetStringDescriptor(manufacturerOffset, data);
            e.Product = GetStringDescriptor(productOffset, data);
            e.SerialNumber = GetStringDescriptor(serialOffset, data);

            return e;
        }

        #endregion

        #region Generate Data

        protected override ushort[] GenerateEepromData(IFT_EEPROM eeData)
        {
            try
            {
                // The array has one element per EEPROM word. Any word not written below stays
                // zero, which is why word 6 can be built up with |=.
                ushort[] data = new ushort[eeprom.EepromSize];

                Ft2232HEepromData e = eeData as Ft2232HEepromData;
                // A null or non-FT2232H object gives null instead of an exception.
                if (e == null)
                    return null;

                //Configuration
                data[0] = (ushort)e.A_DeviceInterface;
                if (e.A_LoadVCP)
                    data[0] |= Constants.A_VCP;

                // Channel B's interface code is shifted into bits 8 to 10, the same unshifted
                // position ParseEepromData compares against 0x100 to 0x400.
                data[0] |= (ushort)((ushort)e.B_DeviceInterface << 8);
                if (e.B_LoadVCP)
                    data[0] |= Constants.B_VCP;

                if (e.SuspendDBus7)
                    data[0] |= Constants.SUSPEND_DBUS7;

                data[1] = e.VendorID;
                data[2] = e.ProductID;
                // Word 3 is written with a fixed value that ParseEepromData never reads back.
                data[3] = 0x0700;

                // The helpers write straight into words 4 and 5 through the ref arguments.
                SetUSBConfig(e, ref data[4]);
                SetDeviceControl(e, ref data[5]);

                // Word 6 is assembled with the same masks and shifts that ParseEepromData decodes.
                // For example, AD drive current 2 shifted left by 4 sets bits 5 and 4 as 0x0020.
                data[6] |= (ushort)e.AC_DriveCurrent;
                if (e.AC_SlowSlew)
                    data[6] |= Constants.AC_SLEW_RATE;
                if (e.AC_SchmittInput)
                    data[6] |= Constants.AC_SCHMITT;
                data[6] |= (ushort)((ushort)e.AD_DriveCurrent << 4);
                if (e.AD_SlowSlew)
                    data[6] |= Constants.AD_SLEW_RATE;
                if (e.AD_SchmittInput)
                    data[6] |= Constants.AD_SCHMITT;
                data[6] |= (ushort)((ushort)e.BC_DriveCurrent << 8);
                if (e.BC_SlowSlew)
                    data[6] |= Constants.BC_SLEW_RATE;
                if (e.BC_SchmittInput)
                    data[6] |= Constants.BC_SCHMITT;
                data[6] |= (ushort)((ushort)e.BD_DriveCurrent << 12);
                if (e.BD_SlowSlew)
                    data[6] |= Constants.BD_SLEW_RATE;
                if (e.BD_SchmittInput)
                    data[6] |= Constants.BD_SCHMITT;

                int offset;

                // offset is the word index where string storage begins: 0x0D for TYPE_46 parts and
                // 0x4D for every other type.
                if (eeprom.EepromType == DeviceEEPROM.EEPROM_TYPE.TYPE_46)
                {
                    offset = 0x0D;
                }
                else
                {
                    offset = 0x4D;
                }

                // Each call gets the pointer word (7, 8 or 9) and the shared offset by ref, so a
                // call can move offset past the string it stores. The strings are then laid out in
                // order: manufacturer, product, and serial number.
                SetStringDescriptor(e.Manufacturer, data, 7, ref offset);
                SetStringDescriptor(e.Product, data, 8, ref offset);
                // When the serial number is disabled, word 9 stays zero and no space is used for
                // that string.
                if (e.SerialNumberEnable)
                {
                    SetStringDescriptor(e.SerialNumber, data, 9, ref offset);
                }

                // Word 12 records the EEPROM type used to choose the string start above.
                data[12] = (ushort)eeprom.EepromType;

                return data;
            }
            catch
            {
                // Any exception raised while building the image, including one from the helpers,
                // is reported as null, the same result as a wrong input type.
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Bit masks for word 0 (channel A and B settings and DBUS7 suspend) and word 6 (the four
        /// pin-group settings). SUSPEND_DBUS7 and BD_SCHMITT share 0x8000 but are applied to
        /// different words.
        /// </summary>
        private static class Constants
        {
            //A
            public const ushort A_DEVICE_INTERFACE = 0x0007;
            public const ushort A_VCP = 0x0008;

            //B
            public const ushort B_DEVICE_INTERFACE = 0x0700;
            public const ushort B_VCP = 0x0800;
            public const ushort SUSPEND_DBUS7 = 0x8000;

            public const ushort AC_DRIVE_CURRENT = 0x0003;
            public const ushort AC_SLEW_RATE = 0x0004;
            public const ushort AC_SCHMITT = 0x0008;

            public const ushort AD_DRIVE_CURRENT = 0x0030;
            public const ushort AD_SLEW_RATE = 0x0040;
            public const ushort AD_SCHMITT = 0x0080;

            public const ushort BC_DRIVE_CURRENT = 0x0300;
            public const ushort BC_SLEW_RATE = 0x0400;
            public const ushort BC_SCHMITT = 0x0800;

            public const ushort BD_DRIVE_CURRENT = 0x3000;
            public const ushort BD_SLEW_RATE = 0x4000;
            public const ushort BD_SCHMITT = 0x8000;
        }
    }
}
