namespace CALVOLOR.D2xx.WinRT.Device.EEPROM
{
    /// <summary>
    /// Holds FT245R programming data / options; its layout is the FT232R's, so it programs as one.
    /// </summary>
    internal sealed class FT245R_EEPROM : Ft232REeprom
    {
    }
}
