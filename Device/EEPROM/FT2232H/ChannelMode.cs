/*
 * Internal ChannelMode and public DEVICE_INTERFACE hold the same names and values: UART is zero,
 * then FIFO, CPU target and opto-isolate as 1, 2 and 4.
 */
namespace CALVOLOR.D2xx.WinRT.Device.EEPROM.FT2232H
{
    enum ChannelMode
    {
        UART = 0x0,         /* UART */
        FIFO = 0x1,         /* FIFO */
        FIFO_CPU_Target = 0x1 << 1,
        FIFO_OPTO_ISOLATE = 0x1 << 2
    }

    public enum DEVICE_INTERFACE
    {
        UART = 0x0,         /* UART */
        FIFO = 0x1,         /* FIFO */
        FIFO_CPU_Target = 0x1 << 1,
        FIFO_OPTO_ISOLATE = 0x1 << 2
    }
}
