/*
 * BITS_1 is 0 while BITS_2 is 2, so the values do not equal stop-bit counts.
 */
namespace CALVOLOR.D2xx.WinRT.Device
{
    public enum StopBits
    {
        BITS_1,
        BITS_2 = 2
    }
}
