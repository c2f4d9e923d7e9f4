using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Devices.Usb;
using CALVOLOR.D2xx.WinRT.USB;

namespace CALVOLOR.D2xx.WinRT.Device.EEPROM
{
    internal class DeviceEEPROM
    {
        public enum EEPROM_TYPE : uint
        {
            TYPE_46 = 0x46,
            TYPE_52 = 0x52,
            TYPE_56 = 0x56,
            TYPE_66 = 0x66,
            TYPE_MTP = 0x01,
            INVALID = 0xff
        };

        ControlRequest controlRequest;

        public DeviceEEPROM(ControlRequest controlRequest)
        {
            this.controlRequest = controlRequest;
        }

        public bool EepromConnected { get; set; }
        public ushort[] EepromData { get; private set; }
        public ushort EepromSize { get; set; }
        public bool EepromBlank { get; private set; }
        public EEPROM_TYPE EepromType { get; private set; }


        /// <summary>
        /// Read EEPROM word by offset using vendor control request
        /// </summary>
        /// <param name="offset">EEPROM location to read.</param>
        /// <returns>EEPROM word value.</returns>
        public async Task<ushort> ReadWord(ushort offset)
        {
            IBuffer transferBuffer = new Windows.Storage.Streams.Buffer(2);
            await controlRequest.FtVendorRequest(UsbTransferDirection.In, (byte)FTDevice.VENDOR_REQUEST.READ_EE, 0x0000, offset, 2, transferBuffer);
            // The two returned bytes are decoded in the host's byte order.
            return BitConverter.ToUInt16(transferBuffer.ToArray(), 0);
        }


        /// <summary>
        /// Write EEPROM word by offset using vendor control request
        /// </summary>
        /// <param name="offset">EEPROM offset to write word to.</param>
        /// <param name="val">Data to write to selected EEproM offset.</param>
        public async Task<bool> WriteWord(ushort offset, ushort val)
        {
            return await controlRequest.FtVendorRequest(UsbTransferDirection.Out, (byte)FTDevice.VENDOR_REQUEST.WRITE_EE, val, offset, 0, null);
        }


        /// <summary>
        /// Gets EEPROM type and size.
        /// </summary>
        /// <param name="location">EEPROM location size type has been read from.</param>
        /// <returns>EEPROM size.</returns>
        public virtual async Task<uint> GetEepromSize(ushort location = 0)
        {
            ushort val;
  
            EepromConnected = true;

            // A non-zero size is cached from an earlier probe, so detection and the marker write
            // run only once per instance.
            if (EepromSize != 0)
                return EepromSize;

            /* Issue a dummy command to find what silicon we are dealing with */

            // dummy read for every EEPROM type
            val = await ReadWord(location);
		
            // The word at the given location holds a type code on programmed chips; any other
            // value means blank or absent, which falls through to the write-probe.
            switch(val)
	        {
                case 0x46:
                    EepromType = EEPROM_TYPE.TYPE_46;
                    EepromSize = 64;
                    return 64;
                
                case 0x56:
                    EepromType = EEPROM_TYPE.TYPE_56;
                    EepromSize = 128;
                    return 128;
                
                case 0x66:
                    EepromType = EEPROM_TYPE.TYPE_66;
                    EepromSize = 128;
                    return 128;
                    
                case 0x01:
                    EepromType = EEPROM_TYPE.TYPE_MTP;
                    EepromSize = 128;
                    return 128;

                default:
                    EepromSize = (ushort)await GetBlankEepromSize();
                    return EepromSize;
            };
        }

        private async Task<uint> GetBlankEepromSize()
        {
            uint size;
            // Writes a known marker into a blank chip so the readbacks below can show where it
            // landed. A failed write is treated as the device being gone, not as a missing chip.
            bool bstatus = await WriteWord(0x00c0, 0x00c0);

            if (!bstatus)
            {
                throw new Exception("Device removed!");
            }

            ushort readC0 = await ReadWord(0x00c0);
           
            ushort read40 = await ReadWord(0x0040);

            ushort read00 = await ReadWord(0x0000);

            // The probe word 0x00c0 was written to offset 0x00c0; on a 64-word part that address
            // wraps to 0x00, on a 128-word part it wraps to 0x40, and a 256-word part keeps it
            // at 0xc0. Checking offset 0 first, then 0x40, then 0xc0 picks the chip whose
            // wrap-around matched; a type 66 part is used as 128 words, as when its code is read.
            if (read00 == 0x00c0)
            {
                EepromType = EEPROM_TYPE.TYPE_46;
                size = 64;
            }
            else if (read40 == 0x00c0)
            {
                EepromType = EEPROM_TYPE.TYPE_56;
                size = 128;
            }
            else if (readC0 == 0x00c0)
            {
                EepromType = EEPROM_TYPE.TYPE_66;
                size = 128;
            }
        
            else
            {
                /* No EEPROM */
                EepromConnected = false;
                // Zero size means later Read and WriteEeprom calls with EepromSize as the end
                // address transfer nothing.
                size = 0;
            }
           
            return size;
        }

        
        public async Task<bool> Read(ushort[] rawData)
        {
            return await Read(rawData, 0x00, EepromSize);
        }
        
        /// <summary>
        /// Read selected part of EEprom.
        /// </summary>
        public async Task<bool> Read(ushort[] rawData, ushort startAddress, ushort endAddress)
        {
            // i counts from zero while j walks the chip offsets, so rawData must hold at least
            // endAddress minus startAddress words.
            for (int i = 0, j = startAddress; j < endAddress; j++)
                rawData[i++] = await ReadWord((ushort)j);

            EepromData = rawData;

            return true;
        }


        /// <summary>
        /// Write the EEPRom with data array.
        /// Array index 0 is written at startAddress.
        /// </summary>
        /// <param name="rawData">EEPROM data to write to EEPROM</param>
        /// <returns>True is writen</returns>
        public async Task<bool> WriteEeprom(ushort[] rawData, ushort startAddress, ushort endAddress)
        {
            // As in Read, the array is indexed from 0. The method returns false if any write
            // failed.
            bool written = true;
            for (ushort i = startAddress; i < endAddress; i++)
                written &= await WriteWord(i, rawData[i - startAddress]);
            return written;
        }
        
    }
}
