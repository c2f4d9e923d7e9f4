/*
 * Implements the FT232H device on top of the shared high-speed device base, mostly by translating
 * between the chip's 16-bit EEPROM word image and an Ft232hEepromData object. ParseEepromData
 * unpacks words 0–15 and the string area into fields, and GenerateEepromData packs the same fields
 * back into the same word positions, so the two must change together. Programming, erasing and
 * user-area access all single out words 64–79: programming copies them back from the chip, erasing
 * skips them, and user-area reads and writes leave word 64 for the address FindUserAreaStart
 * returns. SetBitModeAsync stands apart and sends a single vendor control request.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Usb;
using Windows.Foundation;
using CALVOLOR.D2xx.WinRT.Device.EEPROM;
using CALVOLOR.D2xx.WinRT.Device.EEPROM.FT232H;
using CALVOLOR.D2xx.WinRT.USB;

namespace CALVOLOR.D2xx.WinRT.Device.FT232H
{
    /// <summary>
    /// FT232H device
    /// </summary>
    internal sealed class FT232H : FTHiSpeedDevice
    {
        #region Constructors
        /// <summary>
        /// Class Constructor
        /// </summary>
        /// <param name="node"></param>
        /// <param name="usb"></param>
        /// <param name="control"></param>
        public FT232H(IFTDeviceInfoNode node, UsbDevice usb, ControlRequest control)
            : base(node, usb, control)
        {

        }
        #endregion

        protected override async Task<uint> GetEepromSize()
        {
            // Passes the 0x000F interface mask as the argument to the shared EEPROM helper's size
            // query.
            return await eeprom.GetEepromSize(Constants.DEVICE_INTERFACE);
        }

        /// <summary>
        /// Sets the mode of the device
        /// </summary>
        /// <param name="mode">The device mode to set</param>
        /// <param name="mask">The signalling mask</param>
        /// <returns>true if successful, false otherwise</returns>
        public override IAsyncOperation<bool> SetBitModeAsync(BitMode mode, byte mask)
        {
            //
            // immediate exit if device is not open
            //
            CheckDeviceOpen();

            // CheckDeviceOpen runs on the caller before this task is created, so that check
            // happens synchronously, while the control request itself runs on the thread pool.
            return Task.Run<bool>(async () =>
            {
                //
                // local declarations
                //
                uint wValue = 0, wIndex = 0;

                // The mode goes into the high byte and the mask into the low byte of wValue; for
                // example mode 0x02 with mask 0xFF gives wValue 0x02FF.
                wValue |= ((uint)mode) << 8;
                wValue |= (uint)(mask & 0x000000ff);
                // wIndex selects the interface, and the request has no data stage, hence the zero
                // length and null buffer passed below.
                wIndex = (uint)InterfaceId;
                //
                // set bit mode on the device
                //
                return await controlRequest.FtVendorRequest(UsbTransferDirection.Out, (byte)VENDOR_REQUEST.SET_BIT_MODE, wValue, wIndex, 0, null);
            }).AsAsyncOperation();

        }

        /// <summary>
        /// Converts a specifically formatted WORD array into a IFT_EEPROM object
        /// </summary>
        /// <param name="data">A 16-bit RAW representative of the EEPROM's data</param>
        /// <returns>Null if unsuccessful, IFT_EEPROM representation otherwise</returns>
        protected override IFT_EEPROM ParseEepromData(ushort[] data)
        {
            //
            // local declarations
            //
            Ft232hEepromData eeData = new Ft232hEepromData();

            //
            // even though these are sequential, use switch-case for improved readability
            //
            switch (data[0] & Constants.DEVICE_INTERFACE)
            {
                // Only the low-nibble values 0, 1, 2, 4 and 8 are mapped; any other value leaves
                // DeviceInterface at whatever a new Ft232hEepromData holds.
                case 0:
                    {
                        eeData.DeviceInterface = ChannelMode.UART;
                        break;
                    }
                case 1:
                    {
                        eeData.DeviceInterface = ChannelMode.FIFO;
                        break;
                    }
                case 2:
                    {
                        eeData.DeviceInterface = ChannelMode.FIFO_CPU_Target;
                        break;
                    }
                case 4:
                    {
                        eeData.DeviceInterface = ChannelMode.FIFO_OPTO_ISOLATE;
                        break;
                    }
                case 8:
                    {
                        eeData.DeviceInterface = ChannelMode.FT1248;
                        break;
                    }
            }

            //
            // Use if-else for bools
            //
            //
            // VCP
            //
            if ((data[0] & Constants.VCP) == Constants.VCP)
            {
                eeData.LoadVCP = true;
            }
            else
            {
                eeData.LoadVCP = false;
            }

            // Bits 8–10 of word 0 hold the FT1248 clock polarity, bit order and flow control
            // flags, the same bits GenerateEepromData sets.
            if ((data[0] & Constants.FT1248_CPOL) == Constants.FT1248_CPOL)
            {
                eeData.FT1248_ClockPolarityHigh = true;
            }
            else
            {
                eeData.FT1248_ClockPolarityHigh = false;
            }

            if ((data[0] & Constants.FT1248_BITORDER) == Constants.FT1248_BITORDER)
            {
                eeData.FT1248_LSB = true;
            }
            else
            {
                eeData.FT1248_LSB = false;
            }

            if ((data[0] & Constants.FT1248_FLOWCTRL) == Constants.FT1248_FLOWCTRL)
            {
                eeData.FT1248_FlowControlEnable = true;
            }
            else
            {
                eeData.FT1248_FlowControlEnable = false;
            }

            // Bit 15 of word 0 carries the BCBUS7 suspend flag.
            if ((data[0] & Constants.SUSPEND_BCBUS7) == Constants.SUSPEND_BCBUS7)
            {
                eeData.Suspend_BCBus7 = true;
            }
            else
            {
                eeData.Suspend_BCBus7 = false;
            }

            // Word 3 is not read here; GenerateEepromData always writes 0x0900 there.
            eeData.VendorID = data[1];
            eeData.ProductID = data[2];

            // Words 4 and 5 are handed, together with eeData, to the shared GetUSBConfig and
            // GetDeviceControl helpers, whose counterparts SetUSBConfig and SetDeviceControl build
            // them on write.
            GetUSBConfig(eeData, data[4]);
            GetDeviceControl(eeData, data[5]);

            //
            // DRIVE CURRENT
            //
            switch (data[6] & Constants.AD_DRIVE_CURRENT)
            {
                // The low byte of word 6 describes the AD pins: bits 0–1 select 4, 8, 12 or 16 mA,
                // bit 2 slow slew and bit 3 Schmitt input. Two bits can only give 0–3, so one case
                // always matches.
                case 0:
                    {
                        eeData.AD_DriveCurrent = PinDriveCurrent.DRIVE_4mA;
                        break;
                    }
                case 1:
                    {
                        eeData.AD_DriveCurrent = PinDriveCurrent.DRIVE_8mA;
                        break;
                    }
                case 2:
                    {
                        eeData.AD_DriveCurrent = PinDriveCurrent.DRIVE_12mA;
                        break;
                    }
                case 3:
                    {
                        eeData.AD_DriveCurrent = PinDriveCurrent.DRIVE_16mA;
                        break;
                    }
            }
            //
            // SLEW RATE
            //
            if ((data[6] & Constants.AD_SLEW_RATE) == Constants.AD_SLEW_RATE)
            {
                eeData.AD_SlowSlew = true;
            }
            else
            {
                eeData.AD_SlowSlew = false;
            }
            //
            // SCHMITT
            //
            if ((data[6] & Constants.AD_SCHMITT) == Constants.AD_SCHMITT)
            {
                eeData.AD_SchmittInput = true;
            }
            else
            {
                eeData.AD_SchmittInput = false;
            }
            //
            // DRIVE CURRENT
            //
            switch ((data[6] & Constants.AC_DRIVE_CURRENT) >> 8)
            {
                // The AC pins use the same layout in the high byte; shifting right by 8 brings
                // bits 8–9 down to 0–3, so for example a word of 0x0200 gives 2 and thus 12 mA.
                case 0:
                    {
                        eeData.AC_DriveCurrent = PinDriveCurrent.DRIVE_4mA;
                        break;
                    }
                case 1:
                    {
                        eeData.AC_DriveCurrent = PinDriveCurrent.DRIVE_8mA;
                        break;
                    }
                case 2:
                    {
                        eeData.AC_DriveCurrent = PinDriveCurrent.DRIVE_12mA;
                        break;
                    }
                case 3:
                    {
                        eeData.AC_DriveCurrent = PinDriveCurrent.DRIVE_16mA;
                        break;
                    }
            }
            //
            // SLEW RATE
            //
            if ((data[6] & Constants.AC_SLEW_RATE) == Constants.AC_SLEW_RATE)
            {
                eeData.AC_SlowSlew = true;
            }
            else
            {
                eeData.AC_SlowSlew = false;
            }
            //
            // SCHMITT
            //
            if ((data[6] & Constants.AC_SCHMITT) == Constants.AC_SCHMITT)
            {
                eeData.AC_SchmittInput = true;
            }
            else
            {
                eeData.AC_SchmittInput = false;
            }

            //
            // CBUS LINES
            //
            eeData.CBus0 = (CbusMode)(data[12] & Constants.CBUS_0);
            // Each CBUS pin takes one nibble, four per word across words 12–14; for example
            // data[12] = 0x4321 yields CBus0 = 1, CBus1 = 2, CBus2 = 3 and CBus3 = 4.
            eeData.CBus1 = (CbusMode)((data[12] & Constants.CBUS_1) >> 4);
            eeData.CBus2 = (CbusMode)((data[12] & Constants.CBUS_2) >> 8);
            eeData.CBus3 = (CbusMode)((data[12] & Constants.CBUS_3) >> 12);
            eeData.CBus4 = (CbusMode)(data[13] & Constants.CBUS_4);
            eeData.CBus5 = (CbusMode)((data[13] & Constants.CBUS_5) >> 4);
            eeData.CBus6 = (CbusMode)((data[13] & Constants.CBUS_6) >> 8);
            eeData.CBus7 = (CbusMode)((data[13] & Constants.CBUS_7) >> 12);
            eeData.CBus8 = (CbusMode)((data[14] & Constants.CBUS_8) >> 0);
            eeData.CBus9 = (CbusMode)((data[14] & Constants.CBUS_9) >> 4);
            //
            // STRING LENGTHS
            //
            int iManufacturer = 0;
            int iProduct = 0;
            int iSerialNumber = 0;
            // The low byte of words 7–9 holds a byte offset of each string descriptor, and halving
            // turns it into a word index. On a 64-word EEPROM 0x80 is subtracted first, so a
            // stored 0xA0 becomes index 16 there but index 80 on a larger EEPROM.
            if (eeprom.EepromSize == 64)
            {
                iManufacturer = ((data[7] & 0x000000ff) - 0x80) / 2;
                iProduct = ((data[8] & 0x000000ff) - 0x80) / 2;
                iSerialNumber = ((data[9] & 0x000000ff) - 0x80) / 2;
            }
            else
            {
                iManufacturer = (data[7] & 0x000000ff) / 2;
                iProduct = (data[8] & 0x000000ff) / 2;
                iSerialNumber = (data[9] & 0x000000ff) / 2;
            }

            eeData.Manufacturer = GetStringDescriptor(iManufacturer, data);
            eeData.Product = GetStringDescriptor(iProduct, data);
            eeData.SerialNumber = GetStringDescriptor(iSerialNumber, data);

            // The USB version is not taken from the image; it is always reported as USB 2.0.
            eeData.UsbVersion = UsbVersion.USB_20;

            return eeData;
        }

        /// <summary>
        /// Programs an IFT_EEPROM object onto the device
        /// </summary>
        /// <param name="eeData">The IFT_EEPROM object containing the data to program</param>
        /// <returns>true if programming successful, false otherwise</returns>
        public override IAsyncOperation<bool> EepromProgramAsync(IFT_EEPROM eeData)
        {

            // Any exception inside, including a failed read or copy, becomes a false result rather
            // than escaping to the caller.
            return Task.Run<bool>(async () =>
            {
                try
                {
                    //
                    // local declarations
                    //
                    Ft232hEepromData ee = eeData as Ft232hEepromData;

                    //
                    // immediate exit if pointer is null
                    //
                    if (ee == null)
                    {
                        // An EEPROM object of any other type is rejected here instead of being
                        // encoded.
                        return false;
                    }
                    //
                    // local declarations
                    //
                    ushort[] eeWords = GenerateEepromData(ee);

                    //
                    // immediate exit if generation failed
                    //
                    if (eeWords == null)
                    {
                        return false;
                    }

                    //
                    // read original data over top target address
                    //
                    ushort[] ee_Data = new ushort[16];
                    // Words 64–79 are read from the chip, with 64 and 80 passed as the bounds, so
                    // the programmed image carries them over unchanged.
                    await eeprom.Read(ee_Data, 64, 80);

                    // BlockCopy counts bytes: offset 128 is word 64 and 32 bytes are 16 words, so
                    // words 64–79 of eeWords are replaced. If eeWords has fewer than 80 words, as
                    // with a 64-word EEPROM, the copy throws and the catch returns false.
                    Buffer.BlockCopy(ee_Data, 0, eeWords, 128, 32);

                    //
                    // program EEPROM
                    //
                    return (await ProgramEepromDataAsync(eeWords));
                }
                catch
                {
                    return false;
                }

            }).AsAsyncOperation();

        }

        /// <summary>
        /// FTD2XX EEPROM data structure ported to pure WORD array data
        /// </summary>
        /// <param name="eeData">FTD2XX EEPROM data structure</param>
        /// <returns>A WORD array containing the user data</returns>
        protected override ushort[] GenerateEepromData(IFT_EEPROM eeData)
        {
            // Any exception thrown while building the image, whether here or in the helpers called
            // below, makes the method return null, which EepromProgramAsync treats as failure.
            try
            {
                Ft232hEepromData ee_Data = eeData as Ft232hEepromData;
                if (ee_Data == null)
                {
                    return null;
                }
                // The image covers the whole EEPROM and starts all zero, which is why word 6 can
                // be built purely with OR operations and why word 9 stays 0 when no serial number
                // is written.
                ushort[] ee_Words = new ushort[eeprom.EepromSize];

                //
                // Standard Header
                //
                ee_Words[0] = (ushort)(ee_Data.DeviceInterface);

                // DeviceInterface is written as its raw value, but ParseEepromData reads it back
                // only through the 0x000F mask; the flags below set the bits it tests in word 0.
                if (ee_Data.LoadVCP)
                {
                    ee_Words[0] |= Constants.VCP;
                }
                if (ee_Data.FT1248_ClockPolarityHigh)
                {
                    ee_Words[0] |= Constants.FT1248_CPOL;
                }
                if (ee_Data.FT1248_LSB)
                {
                    ee_Words[0] |= Constants.FT1248_BITORDER;
                }
                if (ee_Data.FT1248_FlowControlEnable)
                {
                    ee_Words[0] |= Constants.FT1248_FLOWCTRL;
                }
                if (ee_Data.Suspend_BCBus7)
                {
                    ee_Words[0] |= Constants.SUSPEND_BCBUS7;
                }

                ee_Words[1] = ee_Data.VendorID;
                ee_Words[2] = ee_Data.ProductID;
                // Word 3 receives the fixed value 0x0900 on every program, independent of the
                // object's contents.
                ee_Words[3] = 0x0900;
                SetUSBConfig(ee_Data, ref ee_Words[4]);
                SetDeviceControl(ee_Data, ref ee_Words[5]);
                // Word 6 packs AD settings into bits 0–3 and AC settings into bits 8–11; each
                // drive-current value is ORed in as its raw number, the AC one after a shift left
                // by 8, so it lands in the two drive bits only when it lies in 0–3, the range
                // ParseEepromData decodes.
                ee_Words[6] |= (ushort)ee_Data.AD_DriveCurrent;

                if (ee_Data.AC_SlowSlew)
                {
                    ee_Words[6] |= Constants.AC_SLEW_RATE;
                }
                if (ee_Data.AC_SchmittInput)
                {
                    ee_Words[6] |= Constants.AC_SCHMITT;
                }

                ee_Words[6] |= (ushort)(((short)ee_Data.AC_DriveCurrent) << 8);

                if (ee_Data.AD_SlowSlew)
                {
                    ee_Words[6] |= Constants.AD_SLEW_RATE;
                }
                if (ee_Data.AD_SchmittInput)
                {
                    ee_Words[6] |= Constants.AD_SCHMITT;
                }
                //
                // output the M, P and S strings in memory starting at word 40 (0x50)
                //
                //
                // default to index 80 for string index. 40 * 2 = 80
                //
                int stringOffset = 80;
                // Each call gets the pointer word (7, 8 or 9) and the byte offset for the string
                // area, passed by ref so that the next string can be placed after the previous
                // one.
                SetStringDescriptor(ee_Data.Manufacturer, ee_Words, 7, ref stringOffset);
                SetStringDescriptor(ee_Data.Product, ee_Words, 8, ref stringOffset);
                // When SerialNumberEnable is false no serial string is placed and word 9 keeps its
                // zero.
                if (ee_Data.SerialNumberEnable)
                {
                    SetStringDescriptor(ee_Data.SerialNumber, ee_Words, 9, ref stringOffset);
                }

                //
                // unused
                //
                ee_Words[10] = 0x0000;
                ee_Words[11] = 0x0000;

                //
                // CBUS CONFIGURATION
                //
                ee_Words[12] = (ushort)ee_Data.CBus0;
                // CBUS pins are packed one nibble each, mirroring ParseEepromData: word 12 holds
                // CBus0–3, word 13 CBus4–7 and word 14 CBus8–9 in its low byte.
                ee_Words[12] |= (ushort)((ushort)ee_Data.CBus1 << 4);
                ee_Words[12] |= (ushort)((ushort)ee_Data.CBus2 << 8);
                ee_Words[12] |= (ushort)((ushort)ee_Data.CBus3 << 12);
                ee_Words[13] = (ushort)ee_Data.CBus4;
                ee_Words[13] |= (ushort)((ushort)ee_Data.CBus5 << 4);
                ee_Words[13] |= (ushort)((ushort)ee_Data.CBus6 << 8);
                ee_Words[13] |= (ushort)((ushort)ee_Data.CBus7 << 12);
                ee_Words[14] = (ushort)ee_Data.CBus8;
                ee_Words[14] |= (ushort)((ushort)ee_Data.CBus9 << 4);

                //
                // End word
                //
                ee_Words[15] = (ushort)eeprom.EepromType;

                //
                // Return value
                //
                return ee_Words;
            }
            catch
            {
                // Callers receive null instead of the exception.
                return null;
            }
        }


        /// <summary>
        /// Completely erases the EEPROM.
        /// </summary>
        /// <returns>true if successful, false otherwise</returns>
        public override IAsyncOperation<bool> EepromEraseAsync()
        {
            // Every word from 0 to 1023 is set to 0xFFFF except 64–79: when i reaches 64 it
            // becomes 80, so word 80 is the next one written. The loop is fixed at 1024 words and
            // does not consult EepromSize.
            return Task.Run<bool>(async () =>
            {
                //
                // Erase EEPROM
                //
                for (ushort i = 0; i < 1024; i++)
                {
                    if (i == 64)
                    {
                        i = 80;
                    }
                    // Each write is awaited before the next starts, so words are erased strictly
                    // in ascending order.
                    await EepromWriteWordAsync(i, 0xFFFF);
                }

                return true;
            }).AsAsyncOperation();

        }

        /// <summary>
        /// Gets the size of the user area of the EEPROM
        /// </summary>
        public override IAsyncOperation<ushort> EepromGetUserAreaSizeAsync()
        {
            return Task.Run<ushort>(async () =>
            {
                // The base of 48 counts words 16–63, the first stretch the user-area read and
                // write loops walk before leaving word 64.
                ushort result = 48;

                // Without a connected EEPROM the size is reported as 0.
                if (eeprom.EepromConnected == false)
                {
                    return 0;
                }
                //
                // find the start of the user area
                //
                ushort userAreaStart = await FindUserAreaStart();

                // The second stretch runs from userAreaStart up to, but not including, the last
                // word; for example a 128-word EEPROM with userAreaStart 100 gives 128 - 1 - 100 =
                // 27, for a total of 75.
                ushort EEPROM_Free_Size = (ushort)(eeprom.EepromSize - 1 - userAreaStart);
                result += EEPROM_Free_Size;
                return result;
            }).AsAsyncOperation();

        }


        /// <summary>
        /// Read a word value from "user" EEPROM area
        /// </summary>
        /// <param name="data">Array of data to read.  Array size must be equal to USER_AREA_SIZE</param>
        /// <returns>Returns length of configuration if successful, 0 otherwise</returns>
        public override IAsyncOperation<ushort> EepromReadUserAreaAsync([WriteOnlyArray] ushort[] data, ushort length)
        {
            return Task.Run<ushort>(async () =>
            {
                ushort WordOffset;

                if (eeprom.EepromConnected == false)
                {
                    return 0;
                }


                // A length larger than the user area is cut down to its size, and the reduced
                // count is what the method returns; data must have room for at least that many
                // words.
                ushort userAreaSize = await EepromGetUserAreaSizeAsync();

                if (length > userAreaSize)
                {
                    length = userAreaSize;
                }

                // Reading starts at word 16 and, on reaching word 64, continues from
                // FindUserAreaStart; for example a length of 50 reads words 16–63 and then two
                // words from the user area start.
                WordOffset = 16;

                for (int i = 0; i < length; i++)
                {
                    if (WordOffset == 64)
                    {
                        WordOffset = await FindUserAreaStart();
                    }

                    data[i] = await eeprom.ReadWord(WordOffset);
                    WordOffset++;
                }

                return (length);
            }).AsAsyncOperation();

        }

        /// <summary>
        /// Write a configuration value into the "user" area of the EEPROM.
        /// </summary>
        /// <param name="data">Data to write into the EEPROM.  No processing is done so user must know what they are writing.</param>
        /// <returns>Number of words written if successful, 0 if unsuccessful</returns>
        public override IAsyncOperation<ushort> EepromWriteUserAreaAsync([ReadOnlyArray] ushort[] data, ushort length)
        {
            return Task.Run<ushort>(async () =>
            {
                //
                // Have to read out the whole EEPROM and reconstitute.
                //
                if (eeprom.EepromConnected == false)
                {
                    return 0;
                }


                // storage is only filled after the writes below, when the whole EEPROM is read
                // back.
                ushort[] storage = new ushort[eeprom.EepromSize];

                ushort userAreaSize = await EepromGetUserAreaSizeAsync();

                if (length > userAreaSize)
                {
                    length = userAreaSize;
                }
                // This is the same word walk as in EepromReadUserAreaAsync, words 16–63 and then
                // from FindUserAreaStart, so words written here read back in the same order.
                ushort WordOffset = 16;
                for (int i = 0; i < length; i++)
                {
                    if (WordOffset == 64)
                    {
                        WordOffset = await FindUserAreaStart();
                    }

                    // Each word goes straight to the chip, without passing through
                    // GenerateEepromData.
                    await eeprom.WriteWord(WordOffset, data[i]);
                    WordOffset++;
                }

                // After the direct writes the whole EEPROM is read into storage and passed to
                // ProgramEepromDataAsync, and the reduced length is returned afterwards.
                await eeprom.Read(storage);
                await ProgramEepromDataAsync(storage);

                return length;
            }).AsAsyncOperation();

        }

        /// <summary>
        /// Bit masks for the FT232H EEPROM words, shared by ParseEepromData and GenerateEepromData
        /// so both read and write the same positions.
        /// </summary>
        private static class Constants
        {
            /// <summary>
            /// This mask covers the low nibble, where FT1248 is 8.
            /// </summary>
            public const ushort DEVICE_INTERFACE = 0x000F;

            //
            // VCP - Load Virtual COM Preferred (default)
            //
            public const ushort VCP = 0x0010;
            //
            // CONFIGURATION
            //
            public const ushort FT1248_CPOL = 0x0100;
            public const ushort FT1248_BITORDER = 0x0200;
            public const ushort FT1248_FLOWCTRL = 0x0400;

            /// <summary>
            /// The top bit of word 0, tested and set for the BCBUS7 suspend setting.
            /// </summary>
            public const ushort SUSPEND_BCBUS7 = 0x8000;
            //
            // WORD 6
            //
            public const ushort AD_DRIVE_CURRENT = 0x0003;
            /// <summary>
            /// Each AC mask below is its AD counterpart shifted left by 8, which is why the AC
            /// drive current is shifted by 8 both when read and when written.
            /// </summary>
            public const ushort AD_SLEW_RATE = 0x0004;
            public const ushort AD_SCHMITT = 0x0008;

            public const ushort AC_DRIVE_CURRENT = 0x0300;
            public const ushort AC_SLEW_RATE = 0x0400;
            public const ushort AC_SCHMITT = 0x0800;

            //
            // CBUS
            //
            public const ushort CBUS_0 = 0x000F;
            /// <summary>
            /// The masks repeat in groups because words 12, 13 and 14 are masked separately:
            /// CBUS_0–3 apply to word 12, CBUS_4–7 to word 13 and CBUS_8–9 to word 14.
            /// </summary>
            public const ushort CBUS_1 = 0x00F0;
            public const ushort CBUS_2 = 0x0F00;
            public const ushort CBUS_3 = 0xF000;
            public const ushort CBUS_4 = 0x000F;
            public const ushort CBUS_5 = 0x00F0;
            public const ushort CBUS_6 = 0x0F00;
            public const ushort CBUS_7 = 0xF000;
            public const ushort CBUS_8 = 0x000F;
            public const ushort CBUS_9 = 0x00F0;

        }
    }
}
