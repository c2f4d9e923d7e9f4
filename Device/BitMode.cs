/*
 * Bit modes as distinct single-bit uint values, bits 0 through 6, with RESET as zero.
 */
namespace CALVOLOR.D2xx.WinRT.Device
{
    public enum BitMode : uint
    {
        RESET = 0,
        ASYNC_BITBANG = (1 << 0),
        MPSSE = (1 << 1),
        SYNC_BITBANG = (1 << 2),
        MCU_HOST = (1 << 3),
        FAST_SERIAL = (1 << 4),
        CBUS_BITBANG = (1 << 5),
        SYNC_FIFO = (1 << 6)
    }
}
