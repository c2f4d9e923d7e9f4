/*
 * Declares the settings shared by every EEPROM data class shown, each of which implements it;
 * FT245R_EEPROM gets them by inheriting from Ft232REeprom.
 */
using System;

namespace CALVOLOR.D2xx.WinRT.Device.EEPROM
{
    /// <summary>
    /// Settings that every device type keeps in its EEPROM.
    /// </summary>
    public interface IFT_EEPROM
    {
        bool SerialNumberEnable { get; set; }
        String SerialNumber { get; set; }
        String Manufacturer { get; set; }
        String Product { get; set; }
        UInt16 VendorID { get; set; }
        UInt16 ProductID { get; set; }
        bool PullDownEnable { get; set; }
        bool RemoteWakeupEnable { get; set; }
        UInt16 MaxPower { get; set; }
        bool SelfPowered { get; set; }
        UsbVersion UsbVersion { get; set; }
    }
}
