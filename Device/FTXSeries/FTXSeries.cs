/*
 * Drives an FT X-series USB device as a subclass of FTDevice. It sets baud rate and bit mode
 * through vendor control requests, and it converts between a 128-word EEPROM image and an
 * FtxEepromData object. GenerateEepromData builds the image, and EepromProgramAsync writes it
 * through ProgramEepromDataAsync, which appends a rolling checksum. ParseEepromData does the
 * reverse conversion. The user area is read and written word by word at addresses 18–63 and then
 * from 128 on, which keeps it clear of the configuration words. The EEPROM size set in the
 * constructor fixes the image length and the last programmed address.
 */
using CALVOLOR.D2xx.WinRT.Device.EEPROM;
using CALVOLOR.D2xx.WinRT.USB;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Usb;
using Windows.Foundation;
using Windows.Storage.Streams;
using PinDriveCurrent = CALVOLOR.D2xx.WinRT.Device.EEPROM.FTXSeries.PinDriveCurrent;
using CbusMode = CALVOLOR.D2xx.WinRT.Device.EEPROM.FTXSeries.CbusMode;

namespace CALVOLOR.D2xx.WinRT.Device.FTXSeries
{
    /// <summary>
    /// Device class for X-series chips, built on FTDevice's shared eeprom, controlRequest and
    /// bulk-pipe fields.
    /// </summary>
    sealed class FTXSeries: FTDevice
    {
    		/// <summary>
    		/// Bit masks for the configuration words. The same value means different things in
    		/// different words, e.g. 0x40 is VBUS in word 0, FT1248_FLOW_CTRL in word 5 and
    		/// C_SLEW_RATE in word 6, so each mask is only meaningful against the word it is tested
    		/// with.
    		/// </summary>
    		private static class Constants
		{
			/* EEPROM Structure Masks */
			public const ushort BCD_ENABLE = 0x01;
			public const ushort BCD_PWR_EN = 0x02;
			public const ushort BCD_SLEEP = 0x04;
			public const ushort RS485_ECHO = 0x08;
			public const ushort VBUS = 0x40;
			public const ushort VCP = 0x80;
			/// <summary>
			/// Word 5 masks; bits 0x000F of that word are left to GetDeviceControl and
			/// SetDeviceControl.
			/// </summary>
			public const ushort FT1248_CPOL = 0x0010;	/* FT1248 clock polarity */
			public const ushort FT1248_BORD = 0x0020;	/* FT1248 bit order (MSB or LSB first) */
			public const ushort FT1248_FLOW_CTRL = 0x0040;	/* FT1248 flow control enable */
			public const ushort I2C_DISABLE_SCHMITT = 0x0080;
			public const ushort INVERT_TXD = 0x0100;	/* Invert TXD */
			public const ushort INVERT_RXD = 0x0200;	/* Invert RXD */
			public const ushort INVERT_RTS = 0x0400;	/* Invert RTS */
			public const ushort INVERT_CTS = 0x0800;	/* Invert CTS */
			public const ushort INVERT_DTR = 0x1000;	/* Invert DTR */
			public const ushort INVERT_DSR = 0x2000;	/* Invert DSR */
			public const ushort INVERT_DCD = 0x4000;	/* Invert DCD */
			public const ushort INVERT_RI = 0x8000;		/* Invert RI */
			/// <summary>
			/// Word 6 masks: bits 0–3 describe the AD pins and bits 4–7 the AC pins, so
			/// C_DRIVE_CURRENT needs a shift by 4 before it is compared with PinDriveCurrent
			/// values.
			/// </summary>
			public const ushort D_DRIVE_CURRENT = 0x0003;	/* Drive current, 4mA, 8mA, 12mA, or 16mA */
			public const ushort D_SLEW_RATE = 0x0004;		/* 0 = fast slew rate, 1 = slow slew rate */
			public const ushort D_SCHMITT = 0x0008;			/* 0 = normal input, 1 = schmitt trigger input */
			public const ushort C_DRIVE_CURRENT = 0x0030;	/* Drive current, 4mA, 8mA, 12mA, or 16mA */
			public const ushort C_SLEW_RATE = 0x0040;		/* 0 = fast slew rate, 1 = slow slew rate */
			public const ushort C_SCHMITT = 0x0080;			/* 0 = normal input, 1 = schmitt trigger input the other pins (CBUS[0] - CBUS[6]) */
			/// <summary>
			/// Words 13–16 hold one CBUS mode per byte: even-numbered pins in the low byte,
			/// odd-numbered in the high byte, hence the alternating masks. CBUS6 takes only the low
			/// byte of word 16.
			/// </summary>
			public const ushort CBUS_0 = 0x00ff;	/* Cbus0 mode */
			public const ushort CBUS_1 = 0xff00;	/* Cbus1 mode */
			public const ushort CBUS_2 = 0x00ff;	/* Cbus2 mode */
			public const ushort CBUS_3 = 0xff00;	/* Cbus3 mode */
			public const ushort CBUS_4 = 0x00ff;	/* Cbus4 mode */
			public const ushort CBUS_5 = 0xff00;	/* Cbus5 mode */
			public const ushort CBUS_6 = 0x00ff;	/* Cbus6 mode */
		}
		

        /// <summary>
        /// Sets up the chip id and bulk pipes and fixes the EEPROM size that the programming and
        /// generation code rely on.
        /// </summary>
        public FTXSeries(IFTDeviceInfoNode node, UsbDevice usb, ControlRequest control)
            : base(node, usb, control)
        {
            ChipId = new ChipId(eeprom);

            // Uses the first bulk IN and first bulk OUT pipe of interface 0; the constructor
            // throws if either list is empty.
            usbBulkIn = usb.Configuration.UsbInterfaces[0].BulkInPipes[0];
            usbBulkOut = usb.Configuration.UsbInterfaces[0].BulkOutPipes[0];

            // 128 words: GenerateEepromData allocates this many entries, and
            // ProgramEepromDataAsync stops at address 127, which receives the checksum.
            eeprom.EepromSize = 128;
        }

        public override IChipId ChipId { get; protected set; }


        /// <summary>
        /// Returns the fixed size set in the constructor, wrapped in a thread-pool task to satisfy
        /// the async base signature.
        /// </summary>
        protected override async Task<uint> GetEepromSize()
        {
            return await Task.Run(() => eeprom.EepromSize);

        }

        /// <summary>
        /// Converts the rate to a divisor, then sends SET_BAUD_RATE. It returns false without any
        /// USB traffic when no divisor can be calculated; in that case BaudRate keeps its old
        /// value.
        /// </summary>
        public override IAsyncOperation<bool> SetBaudRateAsync(uint baudRate)
        {
            uint wValue = 0;
            uint wIndex = 0;

            return Task.Run(async () =>
            {
                if (CalculateBaudRate(baudRate, ref wValue, ref wIndex))
                {
                    BaudRate = baudRate;
                    return await controlRequest.FtVendorRequest(Windows.Devices.Usb.UsbTransferDirection.Out, (byte)VENDOR_REQUEST.SET_BAUD_RATE, wValue, wIndex, 0);
                }
                return false;
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Packs the divisor pair into the control request's value and index. Example:
        /// subIntDivisor 5 (binary 101) sets wIndex bit 8 (0x100) from bit 2 and puts 1 into wValue
        /// bits 14–15 (0x4000), ORed over baseDivisor.
        /// </summary>
        private bool CalculateBaudRate(uint baudRate, ref uint wValue, ref uint wIndex)
        {
            uint baseDivisor = 0;
            uint subIntDivisor = 0;
            bool result = CalculateBaudDivisor(baudRate, ref baseDivisor, ref subIntDivisor);

            // On failure wValue and wIndex are left untouched, at the zeros the caller passed in.
            if (!result)
            {
                return result;
            }

            wIndex |= (subIntDivisor & 0x04) << 6;
            wValue = baseDivisor;
            wValue |= (subIntDivisor & 0x03) << 14;

            return result;
        }


        /// <summary>
        /// Sends SET_BIT_MODE for the modes this chip accepts. CheckDeviceOpen runs before the task
        /// is created, so its check happens on the calling thread.
        /// </summary>
        public override IAsyncOperation<bool> SetBitModeAsync(BitMode mode, byte mask)
        {
            CheckDeviceOpen();
            uint wValue = 0;
            uint wIndex = 0;
            return Task.Run(async () =>
            {
                // These four modes are rejected with false and no request is sent.
                switch (mode)
                {
                    case BitMode.MPSSE:
                    case BitMode.MCU_HOST:
                    case BitMode.FAST_SERIAL:
                    case BitMode.SYNC_FIFO:
                        return false;
                }

                // Mode goes in the high byte of wValue and the pin mask in the low byte; e.g. mask
                // 0xF0 gives a low byte of 0xF0. The index carries this device's interface id.
                wValue |= ((uint)mode << 8);
                wValue |= (uint)(0x00ff & mask);
                wIndex = (uint)this.InterfaceId;

                return await controlRequest.FtVendorRequest(Windows.Devices.Usb.UsbTransferDirection.Out, 
                                                            (byte)VENDOR_REQUEST.SET_BIT_MODE,
                                                            wValue,
                                                            wIndex,
                                                            0);
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Decodes a raw word image into FtxEepromData. Any exception, such as an array shorter
        /// than 17 words or a string offset out of range, makes it return null instead of a partial
        /// object.
        /// </summary>
        protected override IFT_EEPROM ParseEepromData(ushort[] data)
        {
            try
            {
                FtxEepromData retval = new FtxEepromData();

                // Word 0 holds the BCD, RS485, VBUS-suspend and VCP flags, each tested as a single
                // bit.
                if ((data[0] & Constants.BCD_ENABLE) == Constants.BCD_ENABLE)
                {
                    retval.BCD_Enable = true;
                }
                else
                {
                    retval.BCD_Enable = false;
                }
                if ((data[0] & Constants.BCD_PWR_EN) == Constants.BCD_PWR_EN)
                {
                    retval.BCD_ForceCBusPowerEnable = true;
                }
                else
                {
                    retval.BCD_ForceCBusPowerEnable = false;
                }
                if ((data[0] & Constants.BCD_SLEEP) == Constants.BCD_SLEEP)
                {
                    retval.BCD_DeactivateSleep = true;
                }
                else
                {
                    retval.BCD_DeactivateSleep = false;
                }
                if ((data[0] & Constants.RS485_ECHO) == Constants.RS485_ECHO)
                {
                    retval.RS485EchoSuppress = true;
                }
                else
                {
                    retval.RS485EchoSuppress = false;
                }
                if ((data[0] & Constants.VBUS) == Constants.VBUS)
                {
                    retval.VBusSuspend = true;
                }
                else
                {
                    retval.VBusSuspend = false;
                }
                if ((data[0] & Constants.VCP) == Constants.VCP)
                {
                    retval.LoadVCP = true;
                }
                else
                {
                    retval.LoadVCP = false;
                }
                // Words 1 and 2 are VID and PID. Word 3 is not decoded here; GenerateEepromData
                // writes it as a fixed value.
                retval.VendorID = data[1];
                retval.ProductID = data[2];

                // Word 4 and the low part of word 5 are decoded by base-class helpers; the
                // remaining word 5 bits are decoded below.
                GetUSBConfig(retval, data[4]);
                GetDeviceControl(retval, data[5]);

                if ((data[5] & Constants.FT1248_CPOL) == Constants.FT1248_CPOL)
                {
                    retval.FT1248_ClockPolarityEnable = true;
                }
                else
                {
                    retval.FT1248_ClockPolarityEnable = false;
                }
                if ((data[5] & Constants.FT1248_BORD) == Constants.FT1248_BORD)
                {
                    retval.FT1248_LSB = true;
                }
                else
                {
                    retval.FT1248_LSB = false;
                }
                if ((data[5] & Constants.FT1248_FLOW_CTRL) == Constants.FT1248_FLOW_CTRL)
                {
                    retval.FT1248_FlowControlEnable = true;
                }
                else
                {
                    retval.FT1248_FlowControlEnable = false;
                }

                if ((data[5] & Constants.I2C_DISABLE_SCHMITT) == Constants.I2C_DISABLE_SCHMITT)
                {
                    retval.I2C_DiableSchmitt = true;
                }
                else
                {
                    retval.I2C_DiableSchmitt = false;
                }
                if ((data[5] & Constants.INVERT_TXD) == Constants.INVERT_TXD)
                {
                    retval.InvertTXD = true;
                }
                else
                {
                    retval.InvertTXD = false;
                }
                if ((data[5] & Constants.INVERT_RXD) == Constants.INVERT_RXD)
                {
                    retval.InvertRXD = true;
                }
                else
                {
                    retval.InvertRXD = false;
                }
                if ((data[5] & Constants.INVERT_RTS) == Constants.INVERT_RTS)
                {
                    retval.InvertRTS = true;
                }
                else
                {
                    retval.InvertRTS = false;
                }
                if ((data[5] & Constants.INVERT_CTS) == Constants.INVERT_CTS)
                {
                    retval.InvertCTS = true;
                }
                else
                {
                    retval.InvertCTS = false;
                }
                if ((data[5] & Constants.INVERT_DTR) == Constants.INVERT_DTR)
                {
                    retval.InvertDTR = true;
                }
                else
                {
                    retval.InvertDTR = false;
                }
                if ((data[5] & Constants.INVERT_DSR) == Constants.INVERT_DSR)
                {
                    retval.InvertDSR = true;
                }
                else
                {
                    retval.InvertDSR = false;
                }
                if ((data[5] & Constants.INVERT_DCD) == Constants.INVERT_DCD)
                {
                    retval.InvertDCD = true;
                }
                else
                {
                    retval.InvertDCD = false;
                }
                if ((data[5] & Constants.INVERT_RI) == Constants.INVERT_RI)
                {
                    retval.InvertRI = true;
                }
                else
                {
                    retval.InvertRI = false;
                }
                // Bits 0–1 of word 6 select the AD drive current.
                int tempCurrent = (data[6] & Constants.D_DRIVE_CURRENT);
                switch (tempCurrent)
                {
                    case (ushort)PinDriveCurrent.DRIVE_4mA:
                        {
                            retval.AD_DriveCurrent = PinDriveCurrent.DRIVE_4mA;
                        }
                        break;
                    case (ushort)PinDriveCurrent.DRIVE_8mA:
                        {
                            retval.AD_DriveCurrent = PinDriveCurrent.DRIVE_8mA;
                        }
                        break;
                    case (ushort)PinDriveCurrent.DRIVE_12mA:
                        {
                            retval.AD_DriveCurrent = PinDriveCurrent.DRIVE_12mA;
                        }
                        break;
                    case (ushort)PinDriveCurrent.DRIVE_16mA:
                        {
                            retval.AD_DriveCurrent = PinDriveCurrent.DRIVE_16mA;
                        }
                        break;
                    // Any value that matches no PinDriveCurrent member falls back to 4 mA; the AC
                    // group below does the same.
                    default:
                        {
                            retval.AD_DriveCurrent = PinDriveCurrent.DRIVE_4mA;
                        }
                        break;
                }

                if ((data[6] & Constants.D_SLEW_RATE) == Constants.D_SLEW_RATE)
                {
                    retval.AD_SlowSlew = true;
                }
                else
                {
                    retval.AD_SlowSlew = false;
                }
                if ((data[6] & Constants.D_SCHMITT) == Constants.D_SCHMITT)
                {
                    retval.AD_SchmittInput = true;
                }
                else
                {
                    retval.AD_SchmittInput = false;
                }
                // Bits 4–5 are shifted down so they compare against the same PinDriveCurrent
                // values as the AD group.
                tempCurrent = (data[6] & Constants.C_DRIVE_CURRENT) >> 4;
                switch (tempCurrent)
                {
                    case (ushort)PinDriveCurrent.DRIVE_4mA:
                        {
                            retval.AC_DriveCurrent = PinDriveCurrent.DRIVE_4mA;
                        }
                        break;
                    case (ushort)PinDriveCurrent.DRIVE_8mA:
                        {
                            retval.AC_DriveCurrent = PinDriveCurrent.DRIVE_8mA;
                        }
                        break;
                    case (ushort)PinDriveCurrent.DRIVE_12mA:
                        {
                            retval.AC_DriveCurrent = PinDriveCurrent.DRIVE_12mA;
                        }
                        break;
                    case (ushort)PinDriveCurrent.DRIVE_16mA:
                        {
                            retval.AC_DriveCurrent = PinDriveCurrent.DRIVE_16mA;
                        }
                        break;
                    default:
                        {
                            retval.AC_DriveCurrent = PinDriveCurrent.DRIVE_4mA;
                        }
                        break;
                }

                if ((data[6] & Constants.C_SLEW_RATE) == Constants.C_SLEW_RATE)
                {
                    retval.AC_SlowSlew = true;
                }
                else
                {
                    retval.AC_SlowSlew = false;
                }
                if ((data[6] & Constants.C_SCHMITT) == Constants.C_SCHMITT)
                {
                    retval.AC_SchmittInput = true;
                }
                else
                {
                    retval.AC_SchmittInput = false;
                }

                retval.I2C_SlaveAddress = data[10];
                retval.I2C_DeviceID = data[11];
                // Only the low byte of word 12 is taken, so the device ID read back spans bits
                // 0–23. GenerateEepromData stores all 16 bits of the upper half.
                retval.I2C_DeviceID |= ((uint)(data[12] & 0xff)) << 16;

                retval.CBus0 = (CbusMode)(data[13] & Constants.CBUS_0);
                retval.CBus1 = (CbusMode)((data[13] & Constants.CBUS_1) >> 8);
                retval.CBus2 = (CbusMode)(data[14] & Constants.CBUS_2);
                retval.CBus3 = (CbusMode)((data[14] & Constants.CBUS_3) >> 8);
                retval.CBus4 = (CbusMode)(data[15] & Constants.CBUS_4);
                retval.CBus5 = (CbusMode)((data[15] & Constants.CBUS_5) >> 8);
                retval.CBus6 = (CbusMode)(data[16] & Constants.CBUS_6);

                int manufacturerOffset = 0;
                int productOffset = 0;
                int serialNumOffset = 0;
                // Words 7–9 hold byte offsets in their low byte, and halving turns them into word
                // indices into data; e.g. 0xA0 gives index 80.
                manufacturerOffset = ((data[7] & 0xFF) / 2);
                productOffset = ((data[8] & 0xFF) / 2);
                serialNumOffset = ((data[9] & 0xFF) / 2);

                retval.Manufacturer = GetStringDescriptor(manufacturerOffset, data);
                retval.Product = GetStringDescriptor(productOffset, data);
                retval.SerialNumber = GetStringDescriptor(serialNumOffset, data);

                // The USB version is not read from the image; it is always reported as USB 2.0.
                retval.UsbVersion = UsbVersion.USB_20;
                return retval;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the image from eeData and programs it. It keeps words 64–79 as read from the
        /// device, not as generated, and returns false for a non-FtxEepromData argument, a failed
        /// generation or any exception.
        /// </summary>
        public override IAsyncOperation<bool> EepromProgramAsync(IFT_EEPROM eeData)
        {
            return Task.Run(async () =>
            {
                FtxEepromData xseries = eeData as FtxEepromData;
                 
                if (xseries == null)
                {
                    return false;
                }
                ushort[] data = GenerateEepromData(xseries);
                if (data == null)
                {
                    return false;
                }
                // Sixteen words, matching the 80 − 64 span passed to eeprom.Read.
                ushort[] tempData = new ushort[16];

                try
                {
                   
                    await eeprom.Read(tempData, 64, 80);

                
                    // Buffer.BlockCopy counts bytes: byte offset 128 is word 64, and 32 bytes are
                    // 16 words, so the words read replace data[64..79].
                    System.Buffer.BlockCopy(tempData, 0, data, 128, 32);

                    return await ProgramEepromDataAsync(data);
                }
                catch { return false; }
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Writes words 0–17 and 64–126 and then a checksum word at the final address, skipping
        /// 18–63 (the user area). The checksum covers exactly the words written. data must have at
        /// least EepromSize − 1 entries.
        /// </summary>
        protected async override Task<bool> ProgramEepromDataAsync(ushort[] data)
        {
            // Rolling checksum seed. Each word is XORed into the key and the result is rotated
            // left by one bit. Example: a first word of 0 gives 0xAAAA, rotated to 0x5555.
            ushort key = 0xAAAA;
            ushort address = 0;
            ushort scramble = 0;

            uint lastAddress = (uint)(eeprom.EepromSize - 1);
            bool written = true;

            // With EepromSize 128, lastAddress is 127. The loop ends with address equal to 127,
            // which is where the key is written.
            while (address < lastAddress)
            {
                // A failed write clears written, but the loop continues, so every word is still
                // attempted.
                written &= await EepromWriteWordAsync(address, data[address]);

                scramble = (ushort)(data[address] ^ key);
                // Left shift plus right shift by 15 is a 16-bit rotate; the ushort cast drops the
                // bit shifted past bit 15.
                key = (ushort)((scramble << 1) | (scramble >> 15));

                address++;
                // Jumps over the user area 18–63. These words are neither written nor included in
                // the checksum.
                if (address == 18)
                {
                    address = 64;
                }
            }

            // The checksum write is the left operand, so it always runs. The result is true only
            // if it and every earlier write succeeded.
            return await EepromWriteWordAsync(address, key) && written;
        }

        /// <summary>
        /// Builds an EepromSize-word image from FtxEepromData; unused words stay zero. It returns
        /// null for another IFT_EEPROM type or on any exception, such as a string descriptor that
        /// does not fit.
        /// </summary>
        protected override ushort[] GenerateEepromData(IFT_EEPROM eeData)
        {
            try
            {
                ushort[] xseriesData = new ushort[eeprom.EepromSize];
                FtxEepromData xseriesEeprom = eeData as FtxEepromData;
                if (xseriesEeprom == null)
                {
                    return null;
                }

                xseriesData[0] = 0;
                if (xseriesEeprom.BCD_Enable)
                {
                    xseriesData[0] |= Constants.BCD_ENABLE;
                }
                if (xseriesEeprom.BCD_ForceCBusPowerEnable)
                {
                    xseriesData[0] |= Constants.BCD_PWR_EN;
                }
                if (xseriesEeprom.BCD_DeactivateSleep)
                {
                    xseriesData[0] |= Constants.BCD_SLEEP;
                }
                if (xseriesEeprom.RS485EchoSuppress)
                {
                    xseriesData[0] |= Constants.RS485_ECHO;
                }
                if (xseriesEeprom.LoadVCP)
                {
                    xseriesData[0] |= Constants.VCP;
                }
                // VBUS is set only when VBusSuspend is requested, at least one CBUS pin is in
                // VBUS_SENSE mode and the device is self-powered. Otherwise the bit stays clear
                // even when VBusSuspend is true.
                if (xseriesEeprom.VBusSuspend)
                {
                    bool found = false;
                    //Only set VBUS_SENSE if actually required
                    if (xseriesEeprom.CBus0 == CbusMode.VBUS_SENSE)
                    {
                        found = true;
                    }
                    if (xseriesEeprom.CBus1 == CbusMode.VBUS_SENSE)
                    {
                        found = true;
                    }
                    if (xseriesEeprom.CBus2 == CbusMode.VBUS_SENSE)
                    {
                        found = true;
                    }
                    if (xseriesEeprom.CBus3 == CbusMode.VBUS_SENSE)
                    {
                        found = true;
                    }
                    if (xseriesEeprom.CBus4 == CbusMode.VBUS_SENSE)
                    {
                        found = true;
                    }
                    if (xseriesEeprom.CBus5 == CbusMode.VBUS_SENSE)
                    {
                        found = true;
                    }
                    if (xseriesEeprom.CBus6 == CbusMode.VBUS_SENSE)
                    {
                        found = true;
                    }
                    if ((found) && (xseriesEeprom.SelfPowered))
                    {
                        xseriesData[0] |= Constants.VBUS;
                    }
                }
                xseriesData[1] = xseriesEeprom.VendorID;
                xseriesData[2] = xseriesEeprom.ProductID;
                // Word 3 is a fixed device-type value written on every program.
                xseriesData[3] = 0x1000; //This is the default FT_DEVICE_X_SERIES
                // SetDeviceControl runs before the FT1248, I2C and invert bits are ORed in, so its
                // bits in word 5 are kept.
                SetUSBConfig(xseriesEeprom, ref xseriesData[4]);
                xseriesData[5] = 0;
                SetDeviceControl(xseriesEeprom, ref xseriesData[5]);
                if (xseriesEeprom.FT1248_ClockPolarityEnable)
                {
                    xseriesData[5] |= Constants.FT1248_CPOL;
                }
                if (xseriesEeprom.FT1248_LSB)
                {
                    xseriesData[5] |= Constants.FT1248_BORD;
                }
                if (xseriesEeprom.FT1248_FlowControlEnable)
                {
                    xseriesData[5] |= Constants.FT1248_FLOW_CTRL;
                }
                if (xseriesEeprom.I2C_DiableSchmitt)
                {
                    xseriesData[5] |= Constants.I2C_DISABLE_SCHMITT;
                }
                if (xseriesEeprom.InvertTXD)
                {
                    xseriesData[5] |= Constants.INVERT_TXD;
                }
                if (xseriesEeprom.InvertRXD)
                {
                    xseriesData[5] |= Constants.INVERT_RXD;
                }
                if (xseriesEeprom.InvertRTS)
                {
                    xseriesData[5] |= Constants.INVERT_RTS;
                }
                if (xseriesEeprom.InvertCTS)
                {
                    xseriesData[5] |= Constants.INVERT_CTS;
                }
                if (xseriesEeprom.InvertDTR)
                {
                    xseriesData[5] |= Constants.INVERT_DTR;
                }
                if (xseriesEeprom.InvertDSR)
                {
                    xseriesData[5] |= Constants.INVERT_DSR;
                }
                if (xseriesEeprom.InvertDCD)
                {
                    xseriesData[5] |= Constants.INVERT_DCD;
                }
                if (xseriesEeprom.InvertRI)
                {
                    xseriesData[5] |= Constants.INVERT_RI;
                }
                // The AD drive current is stored unmasked in bits 0–1; the AC value is shifted
                // into bits 4–5 below.
                xseriesData[6] = (ushort)xseriesEeprom.AD_DriveCurrent;
                if (xseriesEeprom.AD_SlowSlew)
                {
                    xseriesData[6] |= Constants.D_SLEW_RATE;
                }
                if (xseriesEeprom.AD_SchmittInput)
                {
                    xseriesData[6] |= Constants.D_SCHMITT;
                }
                xseriesData[6] |= (ushort)((int)xseriesEeprom.AC_DriveCurrent << 4);
                if (xseriesEeprom.AC_SlowSlew)
                {
                    xseriesData[6] |= Constants.C_SLEW_RATE;
                }
                if (xseriesEeprom.AC_SchmittInput)
                {
                    xseriesData[6] |= Constants.C_SCHMITT;
                }
                // String data starts at word 80 (0x0A × 8). offset is passed by ref to all three
                // calls, so each string begins where the previous call left it, and words 7–9
                // receive the pointers.
                int offset = 0x0A * 8;
                SetStringDescriptor(xseriesEeprom.Manufacturer, xseriesData, 7, ref offset);
                SetStringDescriptor(xseriesEeprom.Product, xseriesData, 8, ref offset);
                SetStringDescriptor(xseriesEeprom.SerialNumber, xseriesData, 9, ref offset);
                xseriesData[10] = xseriesEeprom.I2C_SlaveAddress;
                // The 32-bit device ID is split over words 11 (low 16 bits) and 12 (high 16 bits).
                xseriesData[11] = (ushort)(xseriesEeprom.I2C_DeviceID & 0xffff);
                xseriesData[12] = (ushort)((xseriesEeprom.I2C_DeviceID >> 16) & 0xffff);

                // Packs two CBUS modes per word, even pins low and odd pins high; CBUS6 is alone
                // in word 16.
                xseriesData[13] = (ushort)xseriesEeprom.CBus0;
                xseriesData[13] |= (ushort)((ushort)xseriesEeprom.CBus1 << 8);

                xseriesData[14] = (ushort)xseriesEeprom.CBus2;
                xseriesData[14] |= (ushort)((ushort)xseriesEeprom.CBus3 << 8);

                xseriesData[15] = (ushort)xseriesEeprom.CBus4;
                xseriesData[15] |= (ushort)((ushort)xseriesEeprom.CBus5 << 8);
                xseriesData[16] = (ushort)xseriesEeprom.CBus6;

                return xseriesData;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Always reports failure without touching the device.
        /// </summary>
        public override IAsyncOperation<bool> EepromEraseAsync()
        {
            return Task.Run(() =>
            {
                //Not allowed to erase FT_X-Series device EEPROM
                return false;
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Fixed user-area size in words. Both user-area methods clamp their length to it.
        /// </summary>
        public override IAsyncOperation<ushort> EepromGetUserAreaSizeAsync()
        {
            return Task.Run(() =>
            {
                return (ushort)942;
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Reads up to length words of the user area into data and returns the count actually read.
        /// data needs at least that many entries.
        /// </summary>
        public override IAsyncOperation<ushort> EepromReadUserAreaAsync([WriteOnlyArray()] ushort[] data, ushort length)
        {
            return Task.Run(async () =>
            {
                var maxLength =  await EepromGetUserAreaSizeAsync();
                if (length > maxLength)
                {
                    length = maxLength;
                }
                // The user area starts at word 18. At 64 it jumps to 128, past the configuration
                // words. With the full length of 942 this reads 18–63 (46 words) and then 128–1023
                // (896 words).
                ushort currentAddress = 18;
                for(ushort idx = 0; idx < length; idx++)
                {
                    if(currentAddress == 64)
                    {
                        currentAddress = 128;
                    }
                    data[idx] = await eeprom.ReadWord(currentAddress);
                    currentAddress++;
                }
                // Returns the clamped length, which may be smaller than the one requested.
                return length;

            }).AsAsyncOperation();
        }

        /// <summary>
        /// Writes up to length words into the user area using the same address walk as the read
        /// method (18–63, then 128 onward). It returns the clamped count.
        /// </summary>
        public override IAsyncOperation<ushort> EepromWriteUserAreaAsync([ReadOnlyArray()] ushort[] data, ushort length)
        {
            return Task.Run(async () =>
            {
                var maxLength = await EepromGetUserAreaSizeAsync();
                if (length > maxLength)
                {
                    length = maxLength;
                }
                ushort currentAddress = 18;
                for (ushort idx = 0; idx < length; idx++)
                {
                    if (currentAddress == 64)
                    {
                        currentAddress = 128;
                    }
                    // The result of each WriteWord is not checked, so the returned count reflects
                    // words attempted rather than words confirmed.
                    await eeprom.WriteWord(currentAddress, data[idx]);
                    currentAddress++;
                }
                return length;

            }).AsAsyncOperation();
        }
    }
}
