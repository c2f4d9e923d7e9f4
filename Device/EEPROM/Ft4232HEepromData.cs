using System;
using CALVOLOR.D2xx.WinRT.Device.EEPROM.FT4232H;

namespace CALVOLOR.D2xx.WinRT.Device.EEPROM
{
    /// <summary>
    /// Holds FT4232H programming data / options.
    /// </summary>
    internal sealed class Ft4232HEepromData : IFT_EEPROM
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
        /// Gets or sets flag to load the virtual COM port driver on port A. True to enable.
        /// </summary>
        public bool A_LoadVCP { get; set; }

        /// <summary>
        /// Gets or sets flag to load the virtual COM port driver on port B. True to enable.
        /// </summary>
        public bool B_LoadVCP { get; set; }

        /// <summary>
        /// Gets or sets flag to load the virtual COM port driver on port C. True to enable.
        /// </summary>
        public bool C_LoadVCP { get; set; }

        /// <summary>
        /// Gets or sets flag to load the virtual COM port driver on port D. True to enable.
        /// </summary>
        public bool D_LoadVCP { get; set; }

        /// <summary>
        /// Gets or sets flag to use RI as RS485 transmit enable on port A. True to enable.
        /// </summary>
        public bool A_RI_RS485_TXDEN { get; set; }

        /// <summary>
        /// Gets or sets flag to use RI as RS485 transmit enable on port B. True to enable.
        /// </summary>
        public bool B_RI_RS485_TXDEN { get; set; }

        /// <summary>
        /// Gets or sets flag to use RI as RS485 transmit enable on port C. True to enable.
        /// </summary>
        public bool C_RI_RS485_TXDEN { get; set; }

        /// <summary>
        /// Gets or sets flag to use RI as RS485 transmit enable on port D. True to enable.
        /// </summary>
        public bool D_RI_RS485_TXDEN { get; set; }

        /// <summary>
        /// Gets or sets the drive current of the A pins.
        /// </summary>
        public PinDriveCurrent A_DriveCurrent { get; set; }

        /// <summary>
        /// Gets or sets flag to slow the slew rate of the A pins. True to enable.
        /// </summary>
        public bool A_SlowSlew { get; set; }

        /// <summary>
        /// Gets or sets flag to make the A pins Schmitt inputs. True to enable.
        /// </summary>
        public bool A_SchmittInput { get; set; }

        /// <summary>
        /// Gets or sets the drive current of the B pins.
        /// </summary>
        public PinDriveCurrent B_DriveCurrent { get; set; }

        /// <summary>
        /// Gets or sets flag to slow the slew rate of the B pins. True to enable.
        /// </summary>
        public bool B_SlowSlew { get; set; }

        /// <summary>
        /// Gets or sets flag to make the B pins Schmitt inputs. True to enable.
        /// </summary>
        public bool B_SchmittInput { get; set; }

        /// <summary>
        /// Gets or sets the drive current of the C pins.
        /// </summary>
        public PinDriveCurrent C_DriveCurrent { get; set; }

        /// <summary>
        /// Gets or sets flag to slow the slew rate of the C pins. True to enable.
        /// </summary>
        public bool C_SlowSlew { get; set; }

        /// <summary>
        /// Gets or sets flag to make the C pins Schmitt inputs. True to enable.
        /// </summary>
        public bool C_SchmittInput { get; set; }

        /// <summary>
        /// Gets or sets the drive current of the D pins.
        /// </summary>
        public PinDriveCurrent D_DriveCurrent { get; set; }

        /// <summary>
        /// Gets or sets flag to slow the slew rate of the D pins. True to enable.
        /// </summary>
        public bool D_SlowSlew { get; set; }

        /// <summary>
        /// Gets or sets flag to make the D pins Schmitt inputs. True to enable.
        /// </summary>
        public bool D_SchmittInput { get; set; }

    }
}
