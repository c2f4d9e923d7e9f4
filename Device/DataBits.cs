/*
 * Word lengths whose values equal the bit count: 7, then 8.
 */
namespace CALVOLOR.D2xx.WinRT.Device
{
    public enum DataBits
    { 
        BITS_7 = 7,
        BITS_8
    }
}
