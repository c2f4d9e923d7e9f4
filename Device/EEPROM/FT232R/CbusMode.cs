/*
 * Internal CbusMode and public CBUS_SIGNALS share one order that differs from the FT232H list:
 * TXDEN is 0 here, PWREN 1, IO_MODE 10 and BITBANG_RD 12, so equal numbers name different signals
 * across chips.
 */
namespace CALVOLOR.D2xx.WinRT.Device.EEPROM.FT232R
{
    enum CbusMode
    {
        /* CBUS signals */
        TXDEN = 0x0,
        PWREN,
        RXLED,
        TXLED,
        TXRXLED,
        SLEEP,
        CLK48MHZ,
        CLK24MHZ,
        CLK12MHZ,
        CLK6MHZ,
        IO_MODE,
        BITBANG_WR,
        BITBANG_RD
    }
    
    public enum CBUS_SIGNALS
    {
        /* CBUS signals */
        TXDEN = 0x0,
        PWREN,
        RXLED,
        TXLED,
        TXRXLED,
        SLEEP,
        CLK48MHZ,
        CLK24MHZ,
        CLK12MHZ,
        CLK6MHZ,
        IO_MODE,
        BITBANG_WR,
        BITBANG_RD
    }
}
