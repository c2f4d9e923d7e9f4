using System;
using Windows.Foundation.Metadata;

namespace CALVOLOR.D2xx.WinRT.Device.EEPROM
{
    /// <summary>
    /// Defines EEPROM for all device types.
    /// </summary>
    internal sealed class GenericEepromData : IFT_EEPROM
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

    }
}
