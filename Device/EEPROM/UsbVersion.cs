using System;

namespace CALVOLOR.D2xx.WinRT.Device.EEPROM
{
    public enum UsbVersion
    {
        /// <summary>
        /// This works out as 0x200, matching USB_11's 0x110 layout of major and minor version.
        /// </summary>
        USB_20 = (0x02 << 8),        /* Supports USB 2.0 - High Speed USB */
        USB_11 = 0x110               /* Supports USB 1.1 - Version of USB. */
    }
}
