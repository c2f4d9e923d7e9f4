using System;
using CALVOLOR.D2xx.WinRT.Device.EEPROM.FT232R;

namespace CALVOLOR.D2xx.WinRT.Device.EEPROM
{
    /// <summary>
    /// Holds FT232R programming data / options.
    /// </summary>
    internal class Ft232REeprom : IFT_EEPROM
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
        /// Gets or sets flag for high-current I/O pins. True to enable.
        /// </summary>
        public bool HighIO { get; set; }

        /// <summary>
        /// Gets or sets flag to load the virtual COM port driver. True to enable.
        /// </summary>
        public bool LoadVCP { get; set; }

        /// <summary>
        /// Gets or sets flag to use an external oscillator. True to enable.
        /// </summary>
        public bool ExternalOscillatorEnable { get; set; }

        /// <summary>
        /// Gets or sets flag to invert the TXD signal. True to invert.
        /// </summary>
        public bool InvertTXD { get; set; }

        /// <summary>
        /// Gets or sets flag to invert the RXD signal. True to invert.
        /// </summary>
        public bool InvertRXD { get; set; }

        /// <summary>
        /// Gets or sets flag to invert the RTS signal. True to invert.
        /// </summary>
        public bool InvertRTS { get; set; }

        /// <summary>
        /// Gets or sets flag to invert the CTS signal. True to invert.
        /// </summary>
        public bool InvertCTS { get; set; }

        /// <summary>
        /// Gets or sets flag to invert the DTR signal. True to invert.
        /// </summary>
        public bool InvertDTR { get; set; }

        /// <summary>
        /// Gets or sets flag to invert the DSR signal. True to invert.
        /// </summary>
        public bool InvertDSR { get; set; }

        /// <summary>
        /// Gets or sets flag to invert the DCD signal. True to invert.
        /// </summary>
        public bool InvertDCD { get; set; }

        /// <summary>
        /// Gets or sets flag to invert the RI signal. True to invert.
        /// </summary>
        public bool InvertRI { get; set; }

        /// <summary>
        /// Gets or sets the mode of CBUS pin 0.
        /// </summary>
        public CbusMode CBus0 { get; set; }

        /// <summary>
        /// Gets or sets the mode of CBUS pin 1.
        /// </summary>
        public CbusMode CBus1 { get; set; }

        /// <summary>
        /// Gets or sets the mode of CBUS pin 2.
        /// </summary>
        public CbusMode CBus2 { get; set; }

        /// <summary>
        /// Gets or sets the mode of CBUS pin 3.
        /// </summary>
        public CbusMode CBus3 { get; set; }

        /// <summary>
        /// Gets or sets the mode of CBUS pin 4.
        /// </summary>
        public CbusMode CBus4 { get; set; }

    }
}
