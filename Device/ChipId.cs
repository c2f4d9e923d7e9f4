/*
 * Reads a 32-bit chip identifier from two 16-bit EEPROM words and returns it in scrambled form.
 * GetId wraps GetIdAsync, which reads the low and high words through the DeviceEEPROM passed to
 * the constructor. It then joins the two words and hands the result to ScrambleChipID. That method
 * reverses the byte order, permutes the bits inside each byte with ScrambleBitShift, and XORs the
 * result with a fixed mask.
 */
using CALVOLOR.D2xx.WinRT.Device.EEPROM;

using System;
using System.Linq;
using System.Threading.Tasks;

using Windows.Foundation;

namespace CALVOLOR.D2xx.WinRT.Device
{
    class ChipId : IChipId
    {
        private enum CHIP_ID : uint
        {
            LOW     = 67,
            HIGH    = 68,
        }

        /// <summary>
        /// Set on each GetIdAsync call to the scrambled value that call returns.
        /// </summary>
        uint id;
        private DeviceEEPROM ee;
        
        public ChipId(DeviceEEPROM ee)
        {
            this.ee = ee;
        }

        private async Task<UInt32> GetIdAsync()
        {
            ushort idl;
            ushort idh;
            UInt32 raw_id = 0;

            idl = 0;
            idh = idl;

            // The reads are awaited one after another, low word first. A failing read ends the
            // task with its exception before anything is composed.
            idl = await ee.ReadWord((ushort)CHIP_ID.LOW);
            idh = await ee.ReadWord((ushort)CHIP_ID.HIGH);

            //
            // Compose the ChipId
            //
            raw_id = (((uint)(idh << 16)) & 0xFFFF0000) | 
                     (((uint)(idl))       & 0x0000FFFF);

            id = ScrambleChipID(raw_id);

            return id;
        }

        //
        // Simple utility function to re-order a byte containing bits
        //      Input:  0b76543210
        //      Output: 0b31754602
        //
        private byte ScrambleBitShift(byte Value)
        {
            byte retValue = 0;

            retValue |= (byte)((Value & 0b00000001) << 1);
            retValue |= (byte)((Value & 0b00000010) << 5);
            retValue |= (byte)((Value & 0b00000100) >> 2);
            retValue |= (byte)((Value & 0b00001000) << 4);
            retValue |= (byte)((Value & 0b00010000) >> 1);
            retValue |= (byte)((Value & 0b00100000) >> 1);
            retValue |= (byte)((Value & 0b01000000) >> 4);
            retValue |= (byte)((Value & 0b10000000) >> 2);

            return retValue;
        }

        //
        // Process the raw ChipID into a scrambled ChipID
        // using XOR and re-ordering of the bits.
        //
        private uint ScrambleChipID(uint RawChipID)
        {
            byte byte_3;
            byte byte_2;
            byte byte_1;
            byte byte_0;
            uint scrambledChipId;

            // Byte 3 takes the lowest byte, so recomposing below reverses the byte order. For
            // example, raw 0x00000001 gives byte_3 0x01, which scrambles to 0x02 and lands at
            // 0x02000000 before the XOR.
            byte_3 = (byte)((RawChipID & 0x000000FF));
            byte_2 = (byte)((RawChipID & 0x0000FF00) >> 8);
            byte_1 = (byte)((RawChipID & 0x00FF0000) >> 16);
            byte_0 = (byte)((RawChipID & 0xFF000000) >> 24);

            //
            // Pass 1
            //
            byte_3 = ScrambleBitShift(byte_3);
            byte_2 = ScrambleBitShift(byte_2);
            byte_1 = ScrambleBitShift(byte_1);
            byte_0 = ScrambleBitShift(byte_0);

            //
            // Compose the ChipID from the scrambled bytes
            //
            scrambledChipId = (((uint)(byte_3 << 24)) & 0xFF000000) |
                   (((uint)(byte_2 << 16)) & 0x00FF0000) |
                   (((uint)(byte_1 << 8)) & 0x0000FF00) |
                   (((uint)(byte_0)) & 0x000000FF);

            scrambledChipId = scrambledChipId ^ 0xa5f0f7d1;

            return scrambledChipId;
        }

        /// <summary>
        /// Wraps the task as an IAsyncOperation for WinRT callers. Each call reads the EEPROM
        /// again.
        /// </summary>
        public IAsyncOperation<uint> GetId()
        {
            return GetIdAsync().AsAsyncOperation();
        }

    }
}
