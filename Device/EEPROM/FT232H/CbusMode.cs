/*
 * Internal CbusMode and public CBUS_SIGNALS list the same CBUS pin functions in the same order,
 * numbered from TRISTATE at 0, so GPIO_MODE is 8 and CLK7_5MHZ is 12.
 */
namespace CALVOLOR.D2xx.WinRT.Device.EEPROM.FT232H
{
    enum CbusMode
    {
        /* CBUS signals */
        TRISTATE = 0x0,
        RXLED,
        TXLED,
        TXRXLED,
        PWREN,
        SLEEP,
        DRIVE_0,
        DRIVE_1,
        GPIO_MODE,
        TXDEN,
        CLK30MHZ,
        CLK15MHZ,
        CLK7_5MHZ
    }

    public enum CBUS_SIGNALS
    {
        /* CBUS signals */
        TRISTATE = 0x0,
        RXLED,
        TXLED,
        TXRXLED,
        PWREN,
        SLEEP,
        DRIVE_0,
        DRIVE_1,
        GPIO_MODE,
        TXDEN,
        CLK30MHZ,
        CLK15MHZ,
        CLK7_5MHZ
    }
}
