using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.Storage.Streams;

namespace CALVOLOR.D2xx.WinRT.Device.EEPROM
{
    /// <summary>
    /// Runtime interface of the FT2232H EEPROM data class.
    /// </summary>
    internal interface IFT2232H_EEPROMClass
    {
    }

    /// <summary>
    /// Holds programaming data / options.
    /// </summary>
    internal sealed class Ft2232HEepromData : IFT_EEPROM, IFT2232H_EEPROMClass
    {
        /// <summary>
        /// Gets or sets flag to reports device serial number. True to Enable.
        /// </summary>
        public bool SerialNumberEnable { get; set; }

        /// <summary>
        /// Gets or sets EEPROM serial number.
        /// </summary>
        public String SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets EEPROM manufacturer name.
        /// </summary>
        public String Manufacturer { get; set; }

        /// <summary>
        /// Gets or sets EEPROM product name.
        /// </summary>
        public String Product { get; set; }

        /// <summary>
        /// Gets or sets vendor id.
        /// </summary>
        public UInt16 VendorID { get; set; }

        /// <summary>
        /// Gets or sets product id.
        /// </summary>
        public UInt16 ProductID { get; set; }

        /// <summary>
        /// Gets or sets flag to PullDown on suspend. True to Enable.
        /// </summary>
        public bool PullDownEnable { get; set; }

        /// <summary>
        /// Gets or sets flag to enable remote wakeup. True to Enable.
        /// </summary>
        public bool RemoteWakeupEnable { get; set; }

        /// <summary>
        /// Gets or sets requested max power (mA) for selecte configuration.
        /// </summary>
        public UInt16 MaxPower { get; set; }

        /// <summary>
        /// Gets or sets data for is self powered. True to enable.
        /// </summary>
        public bool SelfPowered { get; set; }

        /// <summary>
        /// Gets or sets USB version.
        /// </summary>
        public UsbVersion UsbVersion { get; set; }

        /// <summary>
        /// Gets or sets the mode of channel A.
        /// </summary>
        public FT2232H.ChannelMode A_DeviceInterface { get; set; }

        /// <summary>
        /// Gets or sets flag to load the virtual COM port driver on channel A. True to enable.
        /// </summary>
        public bool A_LoadVCP { get; set; }

        /// <summary>
        /// Gets or sets the mode of channel B.
        /// </summary>
        public FT2232H.ChannelMode B_DeviceInterface { get; set; }

        /// <summary>
        /// Gets or sets flag to load the virtual COM port driver on channel B. True to enable.
        /// </summary>
        public bool B_LoadVCP { get; set; }

        /// <summary>
        /// Gets or sets flag to use DBUS7 as the suspend signal. True to enable.
        /// </summary>
        public bool SuspendDBus7 { get; set; }

        /// <summary>
        /// Gets or sets the drive current of the AC pins.
        /// </summary>
        public FT2232H.InternalDriveCurrent AC_DriveCurrent { get; set; }

        /// <summary>
        /// Gets or sets flag to slow the slew rate of the AC pins. True to enable.
        /// </summary>
        public bool AC_SlowSlew { get; set; }

        /// <summary>
        /// Gets or sets flag to make the AC pins Schmitt inputs. True to enable.
        /// </summary>
        public bool AC_SchmittInput { get; set; }

        /// <summary>
        /// Gets or sets the drive current of the AD pins.
        /// </summary>
        public FT2232H.InternalDriveCurrent AD_DriveCurrent { get; set; }

        /// <summary>
        /// Gets or sets flag to slow the slew rate of the AD pins. True to enable.
        /// </summary>
        public bool AD_SlowSlew { get; set; }

        /// <summary>
        /// Gets or sets flag to make the AD pins Schmitt inputs. True to enable.
        /// </summary>
        public bool AD_SchmittInput { get; set; }

        /// <summary>
        /// Gets or sets the drive current of the BC pins.
        /// </summary>
        public FT2232H.InternalDriveCurrent BC_DriveCurrent { get; set; }

        /// <summary>
        /// Gets or sets flag to slow the slew rate of the BC pins. True to enable.
        /// </summary>
        public bool BC_SlowSlew { get; set; }

        /// <summary>
        /// Gets or sets flag to make the BC pins Schmitt inputs. True to enable.
        /// </summary>
        public bool BC_SchmittInput { get; set; }

        /// <summary>
        /// Gets or sets the drive current of the BD pins.
        /// </summary>
        public FT2232H.InternalDriveCurrent BD_DriveCurrent { get; set; }

        /// <summary>
        /// Gets or sets flag to slow the slew rate of the BD pins. True to enable.
        /// </summary>
        public bool BD_SlowSlew { get; set; }

        /// <summary>
        /// Gets or sets flag to make the BD pins Schmitt inputs. True to enable.
        /// </summary>
        public bool BD_SchmittInput { get; set; }

    }
}
