/*
 * Parity choices numbered implicitly, from NONE at 0 to SPACE at 4.
 */
namespace CALVOLOR.D2xx.WinRT.Device
{
    public enum Parity
    {
        NONE,
        ODD,
        EVEN,
        MARK,
        SPACE
    }
}
