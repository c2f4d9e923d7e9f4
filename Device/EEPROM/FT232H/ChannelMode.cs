/*
 * Internal ChannelMode and public DEVICE_INTERFACE share names and values: UART is zero, then
 * single-bit modes up to FT1248 at bit 3, value 8.
 */
namespace CALVOLOR.D2xx.WinRT.Device.EEPROM.FT232H
{
    enum ChannelMode
    {
        UART = 0x0,         /* UART */
        FIFO = 0x1,         /* FIFO */
        FIFO_CPU_Target = 0x1 << 1,
        FIFO_OPTO_ISOLATE = 0x1 << 2,
        FT1248 = 0x1 << 3
    }

    public enum DEVICE_INTERFACE
    {
        UART = 0x0,         /* UART */
        FIFO = 0x1,         /* FIFO */
        FIFO_CPU_Target = 0x1 << 1,
        FIFO_OPTO_ISOLATE = 0x1 << 2,
        FT1248 = 0x1 << 3
    }
}
