using System;
using CALVOLOR.D2xx.WinRT.Device.EEPROM.FTXSeries;

namespace CALVOLOR.D2xx.WinRT.Device.EEPROM
{
    /// <summary>
    /// Holds FT X series programming data / options.
    /// </summary>
    internal sealed class FtxEepromData : IFT_EEPROM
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
        /// Gets or sets flag to enable battery charge detection. True to enable.
        /// </summary>
        public bool BCD_Enable { get; set; }

        /// <summary>
        /// Gets or sets flag to force the CBUS power enable on a charger. True to enable.
        /// </summary>
        public bool BCD_ForceCBusPowerEnable { get; set; }

        /// <summary>
        /// Gets or sets flag to keep the chip awake on a charger. True to enable.
        /// </summary>
        public bool BCD_DeactivateSleep { get; set; }

        /// <summary>
        /// Gets or sets flag to suppress the RS485 echo. True to enable.
        /// </summary>
        public bool RS485EchoSuppress { get; set; }

        /// <summary>
        /// Gets or sets flag to suspend on VBUS sense. True to enable.
        /// </summary>
        public bool VBusSuspend { get; set; }

        /// <summary>
        /// Gets or sets flag to load the virtual COM port driver. True to enable.
        /// </summary>
        public bool LoadVCP { get; set; }

        /// <summary>
        /// Gets or sets flag for a high FT1248 clock polarity. True to enable.
        /// </summary>
        public bool FT1248_ClockPolarityEnable { get; set; }

        /// <summary>
        /// Gets or sets flag to send FT1248 data LSB first. True to enable.
        /// </summary>
        public bool FT1248_LSB { get; set; }

        /// <summary>
        /// Gets or sets flag to enable FT1248 flow control. True to enable.
        /// </summary>
        public bool FT1248_FlowControlEnable { get; set; }

        /// <summary>
        /// Gets or sets flag to disable the I2C Schmitt inputs. True to disable.
        /// </summary>
        public bool I2C_DiableSchmitt { get; set; }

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
        /// Gets or sets the drive current of the AD pins.
        /// </summary>
        public PinDriveCurrent AD_DriveCurrent { get; set; }

        /// <summary>
        /// Gets or sets flag to slow the slew rate of the AD pins. True to enable.
        /// </summary>
        public bool AD_SlowSlew { get; set; }

        /// <summary>
        /// Gets or sets flag to make the AD pins Schmitt inputs. True to enable.
        /// </summary>
        public bool AD_SchmittInput { get; set; }

        /// <summary>
        /// Gets or sets the drive current of the AC pins.
        /// </summary>
        public PinDriveCurrent AC_DriveCurrent { get; set; }

        /// <summary>
        /// Gets or sets flag to slow the slew rate of the AC pins. True to enable.
        /// </summary>
        public bool AC_SlowSlew { get; set; }

        /// <summary>
        /// Gets or sets flag to make the AC pins Schmitt inputs. True to enable.
        /// </summary>
        public bool AC_SchmittInput { get; set; }

        /// <summary>
        /// Gets or sets the I2C slave address.
        /// </summary>
        public UInt16 I2C_SlaveAddress { get; set; }

        /// <summary>
        /// Gets or sets the I2C device id.
        /// </summary>
        public UInt32 I2C_DeviceID { get; set; }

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

        /// <summary>
        /// Gets or sets the mode of CBUS pin 5.
        /// </summary>
        public CbusMode CBus5 { get; set; }

        /// <summary>
        /// Gets or sets the mode of CBUS pin 6.
        /// </summary>
        public CbusMode CBus6 { get; set; }

    }
}
