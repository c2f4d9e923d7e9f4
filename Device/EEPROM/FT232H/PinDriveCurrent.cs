/*
 * Internal PinDriveCurrent and public DRIVE_CURRENT map 4, 8, 12 and 16 mA to codes 0 through 3.
 */
namespace CALVOLOR.D2xx.WinRT.Device.EEPROM.FT232H
{
    enum PinDriveCurrent
    {
        DRIVE_4mA = 0x0,
        DRIVE_8mA = 0x1,
        DRIVE_12mA = 0x2,
        DRIVE_16mA = 0x3
    }

    public enum DRIVE_CURRENT
    {
        DRIVE_4mA = 0x0,
        DRIVE_8mA = 0x1,
        DRIVE_12mA = 0x2,
        DRIVE_16mA = 0x3
    }
}
