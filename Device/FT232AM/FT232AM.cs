using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using CALVOLOR.D2xx.WinRT.Device.EEPROM;
using CALVOLOR.D2xx.WinRT.USB;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Devices.Usb;

namespace CALVOLOR.D2xx.WinRT.Device.FT232AM
{
    /// <summary>
    /// Class that represents FT232AM device
    /// </summary>
    internal sealed class FT232AM : FTDevice
    {
        /// <summary>
        /// Constructorf
        /// </summary>
        /// <param name="node"></param>
        /// <param name="usb"></param>
        /// <param name="control"></param>
        public FT232AM(IFTDeviceInfoNode node, UsbDevice usb, ControlRequest control)
            : base(node, usb, control)
        {
            //Get the bulk endpoint for this device
            usbBulkIn = usb.Configuration.UsbInterfaces[0].BulkInPipes[0];
            usbBulkOut = usb.Configuration.UsbInterfaces[0].BulkOutPipes[0];

            // The settings memory of this chip is treated as 64 words.
            eeprom.EepromSize = 64;
        }

        #region EEPROM methods

        /// <summary>
        /// Gets FT232AM EEPROM size
        /// </summary>
        /// <returns></returns>
        protected override async Task<uint> GetEepromSize()
        {
            //Read EEPROM
            return await eeprom.GetEepromSize(0);
        }

        #endregion

        #region Set baud rate

        /// <summary>
        /// Sets device baud rate
        /// </summary>
        /// <param name="baudRate">Desired baud rate</param>
        /// <returns></returns>
        public override IAsyncOperation<bool> SetBaudRateAsync(UInt32 baudRate)
        {
            //Check if the device is open, throw exception if it isn't
            CheckDeviceOpen();

            UInt32 wValue = 0;
            UInt32 wIndex = 0;


            return Task.Run(async () =>
            {
                //Calculate FT232AM baud-rate divisor
                if (CalculateBaudRate(baudRate, ref wValue, ref wIndex) == false)
                {
                    return false;
                }
                
                //If successfull set baud rate on the device
                BaudRate = baudRate;
                // SET_BAUD_RATE carries the divisor in wValue and wIndex. It has no data stage.
                return await controlRequest.FtVendorRequest(UsbTransferDirection.Out,
                    (byte)VENDOR_REQUEST.SET_BAUD_RATE, wValue, wIndex, 0, null);
            } ).AsAsyncOperation<bool>();
        }

        #region Baud Rate calculation

        /// <summary>
        /// Calculates FT232AM baud rate parameters
        /// </summary>
        /// <param name="baudRate">Desired baud rate</param>
        /// <param name="wValue"></param>
        /// <param name="wIndex"></param>
        /// <returns>
        /// Returns true if successful, false otherwise
        /// </returns>
        private bool CalculateBaudRate(UInt32 baudRate, ref UInt32 wValue, ref UInt32 wIndex)
        {
            UInt32 divisor = 0, subIntDivisor = 0;

            if (CalculateBaudDivisor(baudRate, ref divisor, ref subIntDivisor) == false)
            {
                return false;
            }

            wValue = divisor;
            // Bits 0-13 of wValue carry the integer divisor and bits 14-15 carry the low two bits
            // of the sub-integer code; wIndex is left at zero. For 9600 baud, 3000000 / 9600 gives
            // divisor 312 with the half step, code 1, so wValue is 0x4138.
            wValue |= (subIntDivisor & 0x03) << 14;
            return true;
        }

        /// <summary>
        /// Calculated FT232AM baud rate divisor
        /// </summary>
        /// <param name="baudRate">Desired baud rate</param>
        /// <param name="divisor"></param>
        /// <param name="subIntDivisor"></param>
        /// <returns>
        /// Returns true if successful, false otherwise
        /// </returns>
        protected override bool CalculateBaudDivisor(UInt32 baudRate, ref UInt32 divisor, ref UInt32 subIntDivisor)
        {
            UInt32 baseClock = (UInt32)FT_CLOCK_RATE.FULL_SPEED;

            /* Special cases for 2000000 and 3000000 */
            if ((baudRate >= 2910000) && (baudRate <= 3090000))
            {
                divisor = 0;
                return true;
            }

            if (baudRate >= 1940000 & baudRate <= 2060000)
            {
                divisor = 1;
                return true;
            }
            //calculate divisor
            double tmp = ((double)baseClock / baudRate);
            double remainder = tmp - (UInt32)tmp;

            // The fraction is rounded to the nearest step of 0, 1/8, 1/4 or 1/2. At 0.75 and above
            // it rounds up to the next whole divisor. The codes 0, 3, 2 and 1 name those steps.
            if (remainder < 0.0625)
            {
                subIntDivisor = 0;
                tmp = (UInt32)tmp;
            }
            else if (remainder < 0.1875)
            {
                subIntDivisor = 3;
                tmp = (UInt32)tmp + 0.125;
            }
            else if (remainder < 0.3125)
            {
                subIntDivisor = 2;
                tmp = (UInt32)tmp + 0.25;
            }
            else if (remainder < 0.75)
            {
                subIntDivisor = 1;
                tmp = (UInt32)tmp + 0.5;
            }
            else
            {
                subIntDivisor = 0;
                tmp++;
            }

            //Check if value is out of boundaries
            if (IsWithinValidRange(baseClock, baudRate, tmp) == false)
            {
                return false;
            }

            //Assign value to argument variables
            divisor = (UInt32)tmp;
            return true;
        }

        #endregion

        #endregion

        /// <summary>
        /// Sets bit mode
        /// </summary>
        /// <param name="mask"></param>
        /// <param name="mode"></param>
        /// <returns>
        /// Not supported on FT232AM chip, always returns false
        /// </returns>
        public override IAsyncOperation<bool> SetBitModeAsync(BitMode mode, byte mask)
        {
            //Check if device is open, throw exception if it isn't
            CheckDeviceOpen();

            // Bit modes are not available on this chip. The open check still runs first, so a
            // closed device throws instead of returning false.
            return Task.Run(() =>
            {
                //Can not set bit mode on this device
                return false;
            } ).AsAsyncOperation<bool>();
        }

        #region Parse/generate EEPROM

        /// <summary>
        /// Parse FT232AM EEPROM data structure
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        protected override IFT_EEPROM ParseEepromData(UInt16[] data)
        {
            var ret = new GenericEepromData();

            ret.VendorID = data[1];
            ret.ProductID = data[2];
            GetUSBConfig(ret, data[4]);
             
            //Get string descriptors
            int endAddr = 0;
            // The three descriptors sit back to back from word 10. Each call starts where the
            // previous one ended, so they must be parsed in this order.
            ret.Manufacturer = GetStringDescriptor(10, data, ref endAddr);
            ret.Product = GetStringDescriptor(endAddr, data, ref endAddr);
            ret.SerialNumber = GetStringDescriptor(endAddr, data, ref endAddr);

            return ret;
        }

        /// <summary>
        /// Gets string descriptor from EEPROM data
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="dataRead"></param>
        /// <param name="endAddr"></param>
        /// <returns></returns>
        private string GetStringDescriptor(int addr, UInt16[] dataRead, ref int endAddr)
        {
            string str = "";
            try
            {
                //check size byte
                int size = (dataRead[addr] & 0xFF);
                // The length byte counts bytes, including the two-byte header, and each character
                // takes one word. A length byte of 0x0A (10 bytes) gives (10 / 2) - 1 = 4
                // characters, read from words addr+1 to addr+4.
                size = ((size / 2) - 1);
                // The end is one past the last character word, so it is also where the next
                // descriptor starts when the call chains endAddr.
                int end = addr + 1 + size;	//Skip first byte, don't count 0x03 spec byte
                //Add string
                int start = ++addr;
                //Start with 2nd character for some reason...
                for (; start < end; start++)
                {
                    str += (char)dataRead[start];
                }
                // If the read runs off the end of the array, this line is skipped. endAddr then
                // keeps its previous value and only the characters read so far are returned.
                endAddr = end;
            }
            catch
            {
                //Parsing exception
                
            }

            return str;
        }

        /// <summary>
        /// Generates EEPROM contents for the device
        /// </summary>
        /// <param name="ee"></param>
        /// <returns></returns>
        protected override UInt16[] GenerateEepromData(IFT_EEPROM ee)
        {
            try
            {
                //Create a message of the EEPROM size
                var dataToWrite = new UInt16[eeprom.EepromSize];

                dataToWrite[0x01] = ee.VendorID;
                dataToWrite[0x02] = ee.ProductID;
                // Word 3 is written as the fixed value 0x0200.
                dataToWrite[0x03] = 0x0200;

                //Save descriptors
                SetUSBConfig(ee, ref dataToWrite[4]);

                int addr = 10;
                // addr is passed by ref so each descriptor is placed right after the previous one.
                // Their order must match the order ParseEepromData reads them in.
                SetStringDescriptor(ee.Manufacturer, dataToWrite, 0, ref addr);
                SetStringDescriptor(ee.Product, dataToWrite, 0, ref addr);
                SetStringDescriptor(ee.SerialNumber, dataToWrite, 0, ref addr);

                return dataToWrite;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Gets FT232AM EEPROM user area size in words (minus the size required for EEPROM descriptor)
        /// </summary>
        /// <returns>
        /// User area size
        /// </returns>
        public override IAsyncOperation<ushort> EepromGetUserAreaSizeAsync()
        {
            return Task.Run<ushort>(async () =>
            {
                //Check if device connected
                UInt16 userAreaSize = 0;
                // Without an attached settings memory, the user area size is reported as zero.
                if (eeprom.EepromConnected == false) return 0;

                //Get user area size (start value - end of descriptor)
                UInt16 start = await FindUserAreaStart();

                // With the 64-word memory and a start of 40, this gives 64 - 1 - 40 = 23 words.
                userAreaSize = (UInt16)(eeprom.EepromSize - 1 - start);
                return userAreaSize;
            }).AsAsyncOperation<ushort>();
        }

        /// <summary>
        /// Finds user area start
        /// </summary>
        /// <returns></returns>
        protected override async Task<ushort> FindUserAreaStart()
        {
            // No pointer words are written on this chip: the user area starts after the three
            // descriptors that sit back to back from word 10, found as ParseEepromData finds them.
            var data = new UInt16[eeprom.EepromSize];
            await eeprom.Read(data);
            int endAddr = 10;
            for (int i = 0; i < 3; i++)
                GetStringDescriptor(endAddr, data, ref endAddr);

            return (ushort)endAddr;
        }

        /// <summary>
        /// Read user area from FT232AM EEPROM
        /// </summary>
        /// <param name="data">Data to be read</param>
        /// <param name="length">Length</param>
        /// <returns>
        /// Length of the data read in words
        /// </returns>
        public override IAsyncOperation<ushort> EepromReadUserAreaAsync([WriteOnlyArray] UInt16[] data, UInt16 length)
        {
            return Task.Run<ushort>(async () =>
            {
                if (eeprom.EepromConnected == false) return 0;
                //GET MAX USER AREA SIZE! 
                UInt16 userAreaSize = await EepromGetUserAreaSizeAsync();
                //Return max size if requested size is greater
                if (length > userAreaSize)
                    length = userAreaSize;

                UInt16 start = await FindUserAreaStart();

                // The read covers words start to start + length.
                await eeprom.Read(data, start, (UInt16)(start + length));
                return length;
            }).AsAsyncOperation<ushort>();
        }

        /// <summary>
        /// Writes to user area of the FT232AM EEPROM
        /// </summary>
        /// <param name="data">Data to write</param>
        /// <param name="length">Data length</param>
        /// <returns>
        /// Number of words written to EEPROM
        /// </returns>
        public override IAsyncOperation<ushort> EepromWriteUserAreaAsync([ReadOnlyArray] UInt16[] data, UInt16 length)
        {
            return Task.Run<ushort>(async () =>
            {
                if (eeprom.EepromConnected == false) return 0;

                var newData = new UInt16[eeprom.EepromSize];

                //GET MAX USER AREA SIZE! 
                UInt16 userAreaSize = await EepromGetUserAreaSizeAsync();
                //Return max size if requested size is greater
                if (length > userAreaSize)
                    length = userAreaSize;

                //Get user area start
                UInt16 start = await FindUserAreaStart();

                //First write user area
                await eeprom.WriteEeprom(data, start, (UInt16)(start + length));

                //Next read the whole EEPROM
                await eeprom.Read(newData);
                //Reprogram if needed
                await ProgramEepromDataAsync(newData);

                return length;
            }).AsAsyncOperation<ushort>();
        }
    }
}
