/*
 * Programs, reads, erases and word-accesses the EEPROM of simulated chips, checking the results
 * both through the device and directly in the chip's memory array. Plug turns a chip type into a
 * bcdDevice, channel count, product id and first memory word. Data builds a filled data object of
 * the class that type's reader should return. Each test opens the plugged device, drives it
 * through the async Eeprom methods via Run, which hands back each result so it can be asserted at
 * once, and then inspects Chip.Memory.
 */
using System.Linq;
using CALVOLOR.D2xx.WinRT.Device;
using CALVOLOR.D2xx.WinRT.Device.EEPROM;
using Xunit;
using static CALVOLOR.D2xx.WinRT.Tests.Plugged;

namespace CALVOLOR.D2xx.WinRT.Tests
{
    /// <summary>
    /// Tests in the UsbBus collection share the simulated bus, so xUnit runs them one after
    /// another, not in parallel.
    /// </summary>
    [Collection("UsbBus")]
    public class EepromTests
    {
        /// <summary>
        /// A data object of the chip's own class, with the fields its layout stores set; the
        /// others keep the value that the chip's parser gives them.
        /// </summary>
        private static IFT_EEPROM Data(int bcdDevice)
        {
            IFT_EEPROM ee;
            // The cases are chip types as Plug takes them. 0x0601 is the only one with bit 0 set
            // and gets FT245R_EEPROM, and any value not listed, such as 0x1000, falls to
            // FtxEepromData.
            switch (bcdDevice)
            {
                // 0x0200 sets nothing beyond the common fields below, and 0x0400 differs from it
                // only in UsbVersion.
                case 0x0200: ee = new GenericEepromData(); break;
                case 0x0400: ee = new GenericEepromData { UsbVersion = UsbVersion.USB_11 }; break;
                case 0x0500:
                    // The A and B channels get different interface modes, so a swap between the
                    // two halves would show up in the field-by-field comparison.
                    ee = new Ft2232DEepromData
                    {
                        UsbVersion = UsbVersion.USB_11, A_DeviceInterface = Device.EEPROM.FT2232D.ChannelMode.FIFO, A_HighIO = true, A_LoadVCP = true,
                        B_DeviceInterface = Device.EEPROM.FT2232D.ChannelMode.FIFO_OPTO_ISOLATE, B_HighIO = true
                    };
                    break;
                case 0x0600:
                    ee = new Ft232REeprom
                    {
                        UsbVersion = UsbVersion.USB_20, HighIO = true, ExternalOscillatorEnable = true, InvertTXD = true, InvertRI = true,
                        CBus0 = Device.EEPROM.FT232R.CbusMode.TXLED, CBus4 = Device.EEPROM.FT232R.CbusMode.SLEEP
                    };
                    break;
                case 0x0601: ee = new FT245R_EEPROM { UsbVersion = UsbVersion.USB_20, HighIO = true, ExternalOscillatorEnable = true }; break;
                case 0x0700:
                    ee = new Ft2232HEepromData
                    {
                        A_DeviceInterface = Device.EEPROM.FT2232H.ChannelMode.FIFO, A_LoadVCP = true, B_DeviceInterface = Device.EEPROM.FT2232H.ChannelMode.FIFO_OPTO_ISOLATE,
                        SuspendDBus7 = true, AC_DriveCurrent = Device.EEPROM.FT2232H.InternalDriveCurrent.DRIVE_8mA, AD_SlowSlew = true,
                        BC_DriveCurrent = Device.EEPROM.FT2232H.InternalDriveCurrent.DRIVE_16mA, BD_SchmittInput = true
                    };
                    break;
                case 0x0800:
                    ee = new Ft4232HEepromData
                    {
                        UsbVersion = UsbVersion.USB_20, A_LoadVCP = true, C_LoadVCP = true, B_RI_RS485_TXDEN = true,
                        D_DriveCurrent = Device.EEPROM.FT4232H.PinDriveCurrent.DRIVE_12mA, A_SlowSlew = true, C_SchmittInput = true
                    };
                    break;
                case 0x0900:
                    ee = new Ft232hEepromData
                    {
                        UsbVersion = UsbVersion.USB_20, DeviceInterface = Device.EEPROM.FT232H.ChannelMode.FIFO, LoadVCP = true, FT1248_LSB = true, Suspend_BCBus7 = true,
                        AC_DriveCurrent = Device.EEPROM.FT232H.PinDriveCurrent.DRIVE_8mA, AD_SchmittInput = true,
                        CBus0 = Device.EEPROM.FT232H.CbusMode.TXLED, CBus9 = Device.EEPROM.FT232H.CbusMode.CLK15MHZ
                    };
                    break;
                default:
                    ee = new FtxEepromData
                    {
                        UsbVersion = UsbVersion.USB_20, BCD_Enable = true, LoadVCP = true, RS485EchoSuppress = true, VBusSuspend = true,
                        FT1248_LSB = true, I2C_DiableSchmitt = true, InvertRTS = true,
                        AD_DriveCurrent = Device.EEPROM.FTXSeries.PinDriveCurrent.DRIVE_12mA, AC_SlowSlew = true,
                        I2C_SlaveAddress = 0x22, I2C_DeviceID = 0x123456,
                        CBus0 = Device.EEPROM.FTXSeries.CbusMode.TXLED, CBus3 = Device.EEPROM.FTXSeries.CbusMode.VBUS_SENSE, CBus6 = Device.EEPROM.FTXSeries.CbusMode.KEEP_AWAKE
                    };
                    break;
            }
            // These are set after the switch so every class carries the same identity and power
            // values, which the user-area test reads back.
            ee.VendorID = 0x1234;
            ee.ProductID = 0x5678;
            ee.Manufacturer = "Acme";
            ee.Product = "Board";
            ee.SerialNumber = "SN7";
            ee.MaxPower = 100;
            ee.SelfPowered = true;
            // The FT232AM layout keeps no device control word.
            ee.PullDownEnable = ee.SerialNumberEnable = bcdDevice != 0x0200;
            return ee;
        }

        /// <summary>
        /// Plugs the chip; 0x0601 stands for an FT245R, bcdDevice 0x0600 with bit 0 of word 0 set.
        /// </summary>
        private static Plugged Plug(int chipType, string serialNumber, int words = 128)
        {
            // Four channels for 0x0800, two for 0x0500 and 0x0700, one otherwise; multi-channel
            // chips get product id 0x6010 and single ones 0x6001.
            int channels = chipType == 0x0800 ? 4 : chipType == 0x0500 || chipType == 0x0700 ? 2 : 1;
            // Only the high byte goes out as bcdDevice and only the low bit goes into word 0. For
            // example, 0x0601 plugs bcdDevice 0x0600 with Memory[0] = 1, while 0x0600 leaves
            // Memory[0] = 0.
            return new Plugged((ushort)(chipType & 0xFF00), serialNumber, channels, channels > 1 ? (ushort)0x6010 : (ushort)0x6001,
                prepare: chip => chip.Memory[0] = (ushort)(chipType & 1), words: words);
        }

        [Theory]
        [InlineData(0x0200)]
        [InlineData(0x0400)]
        [InlineData(0x0500)]
        [InlineData(0x0600)]
        [InlineData(0x0601)]
        [InlineData(0x0700)]
        [InlineData(0x0700, 64)]   // the blank memory's size is found by where a probe word wraps to
        [InlineData(0x0800)]
        [InlineData(0x0900)]
        [InlineData(0x1000)]
        public void ProgramThenReadBackEveryStoredField(int chipType, int words = 128)
        {
            using (var plugged = Plug(chipType, "IMAGE-" + chipType, words))
            {
                var device = plugged.Open();
                // A marker word is placed before programming. With 64 words the index wraps from
                // 79 to 15, so it stays in range. It is checked afterwards only for 0x0900 and up.
                plugged.Chip.Memory[79 % words] = 0x79;
                var written = Data(chipType);
                // Programming and reading both go through the device rather than the memory, so
                // encoding and parsing are tested together.
                Assert.True(Run(device.EepromProgramAsync(written)));
                var read = Run(device.EepromReadAsync());
                // The reader must pick the same concrete class from memory; for 0x0601 that
                // depends only on bit 0 of word 0.
                Assert.IsType(written.GetType(), read);
                foreach (var property in written.GetType().GetProperties())
                {
                    // Pairing the name with each value makes a failed assertion show which
                    // property differs.
                    Assert.Equal((property.Name, property.GetValue(written)), (property.Name, property.GetValue(read)));
                }
                // The FT232H and X series keep words 64 to 79 as the chip holds them.
                if (chipType >= 0x0900)
                    Assert.Equal(0x79, plugged.Chip.Memory[79]);
            }
        }

        [Fact]
        public void ReadRefusesABadChecksumAndProgramRefusesAnotherChipsData()
        {
            using (var plugged = Plug(0x0600, "CHECKSUM"))
            {
                var device = plugged.Open();
                // Data(0x1000) is FtxEepromData, a different class from the plugged chip's, so
                // programming is refused and returns false.
                Assert.False(Run(device.EepromProgramAsync(Data(0x1000))));
                Assert.True(Run(device.EepromProgramAsync(Data(0x0600))));
                // Flipping the low bit of word 2 after a good program leaves the stored checksum
                // stale, so the read returns null instead of a data object.
                plugged.Chip.Memory[2] ^= 1;
                Assert.Null(Run(device.EepromReadAsync()));
            }
        }

        [Fact]
        public void WordsReadAndWrite()
        {
            using (var plugged = Plug(0x0600, "WORDS"))
            {
                var device = plugged.Open();
                // Word access bypasses the layout: the write lands at Memory[0x20], and a value
                // put straight into Memory[0x21] reads back unchanged.
                Assert.True(Run(device.EepromWriteWordAsync(0x20, 0x1234)));
                Assert.Equal(0x1234, plugged.Chip.Memory[0x20]);
                plugged.Chip.Memory[0x21] = 0xBEEF;
                Assert.Equal(0xBEEF, Run(device.EepromReadWordAsync(0x21)));
            }
        }

        [Fact]
        public void EraseBlanksTheMemoryButNotOnFt232R()
        {
            using (var ft2232h = Plug(0x0700, "ERASE"))
            using (var ft232r = Plug(0x0600, "NOERASE"))
            {
                var device = ft2232h.Open();
                // Program first, so the erase has non-blank words to clear.
                Assert.True(Run(device.EepromProgramAsync(Data(0x0700))));
                Assert.True(Run(device.EepromEraseAsync()));
                Assert.All(ft2232h.Chip.Memory, word => Assert.Equal(0xFFFF, word));
                // Erase is refused on 0x0600 and the memory stays as it was; word 0 is still the 0
                // that Plug wrote.
                Assert.False(Run(ft232r.Open().EepromEraseAsync()));
                Assert.Equal(0, ft232r.Chip.Memory[0]);
            }
        }

        [Theory]
        [InlineData(0x0200, 38)]   // strings in words 10 to 24, back to back, checksum in 63
        [InlineData(0x0600, 35)]   // strings in words 12 to 26, one word apart, checksum in 63
        [InlineData(0x0700, 34)]   // strings in words 77 to 91, one word apart, checksum in 127
        public void UserAreaFollowsTheStrings(int chipType, int size)
        {
            using (var plugged = Plug(chipType, "USER-" + chipType))
            {
                var device = plugged.Open();
                var written = Data(chipType);
                Assert.True(Run(device.EepromProgramAsync(written)));
                // The user-area size depends on where the programmed strings end. For 0x0200,
                // words 25 to 62 lie between the last string word and the checksum, giving 38
                // words.
                Assert.Equal(size, Run(device.EepromGetUserAreaSizeAsync()));
                // Values run 0x101 upward, so each word differs from the others and none is blank.
                var user = Enumerable.Range(1, size).Select(i => (ushort)(0x100 + i)).ToArray();
                // Write and read return the number of words moved, here all of them.
                Assert.Equal(size, Run(device.EepromWriteUserAreaAsync(user, (ushort)size)));
                var back = new ushort[size];
                Assert.Equal(size, Run(device.EepromReadUserAreaAsync(back, (ushort)size)));
                Assert.Equal(user, back);
                // A full read must still pass its checks and return the programmed strings and
                // vendor id. This shows the user-area write left them and the checksum untouched.
                var read = Run(device.EepromReadAsync());
                Assert.Equal((written.Product, written.SerialNumber, written.VendorID), (read.Product, read.SerialNumber, read.VendorID));
            }
        }

        [Theory]
        [InlineData(0x0600, 0x0001, 0x0000, 0xA7F0F7D1u)]
        [InlineData(0x1000, 0x0000, 0x0001, 0xA5F0F5D1u)]
        public void ChipIdComesFromWords67And68(int chipType, int low, int high, uint id)
        {
            using (var plugged = Plug(chipType, "CHIPID-" + chipType))
            using (var other = Plug(0x0700, "NOID"))
            {
                // The words are set straight in memory without programming; GetId must turn them
                // into the listed id.
                plugged.Chip.Memory[67] = (ushort)low;
                plugged.Chip.Memory[68] = (ushort)high;
                Assert.Equal(id, Run(plugged.Open().ChipId.GetId()));
                // A 0x0700 chip gets no ChipId object at all.
                Assert.Null(other.Open().ChipId);
            }
        }
    }
}
