/*
 * Internal ChannelMode and public DEVICE_INTERFACE hold the same names and values: UART is zero,
 * and the other three modes are bits 0, 1 and 2.
 */
namespace CALVOLOR.D2xx.WinRT.Device.EEPROM.FT2232D
{
    enum ChannelMode
    {
        UART = 0x0,         /* UART */
        FIFO = 0x1,         /* FIFO */
        FIFO_CPU_Target = 0x1 << 1,
        FIFO_OPTO_ISOLATE = 0x1 << 2
    }

    public enum DEVICE_INTERFACE {
        UART = 0x0,         /* UART */
        FIFO = 0x1,         /* FIFO */
        FIFO_CPU_Target = 0x1 << 1,
        FIFO_OPTO_ISOLATE = 0x1 << 2
    }
}
