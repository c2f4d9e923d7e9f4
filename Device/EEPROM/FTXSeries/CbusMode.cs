/*
 * Internal CbusMode and public CBUS_SIGNALS list the same 22 CBUS functions in matching order,
 * from TRISTATE at 0 to KEEP_AWAKE at 21. Values 0 to 9 name the same signals as the FT232H list,
 * but from 10 on they differ: 10 is CLK24MHZ here where it is CLK30MHZ there.
 */
namespace CALVOLOR.D2xx.WinRT.Device.EEPROM.FTXSeries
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
        CLK24MHZ,
        CLK12MHZ,   
        CLK6MHZ,
        BCD_CHARGE,
        BCD_CHARGE_N,
        I2C_TXE,
        I2C_RXF,
        VBUS_SENSE,
        BITBANG_WR,
        BITBANG_RD,
        TIME_STAMP,
        KEEP_AWAKE
    };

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
        CLK24MHZ,
        CLK12MHZ,   
        CLK6MHZ,
        BCD_CHARGE,
        BCD_CHARGE_N,
        I2C_TXE,
        I2C_RXF,
        VBUS_SENSE,
        BITBANG_WR,
        BITBANG_RD,
        TIME_STAMP,
        KEEP_AWAKE
    };
}
