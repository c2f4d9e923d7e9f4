/*
 * Flow-control modes as single bits 8 to 10 (0x100, 0x200, 0x400), with NONE as zero.
 */
namespace CALVOLOR.D2xx.WinRT.Device
{
    public enum FlowControl
    {
        NONE        = 0x0,
        RTS_CTS     = 0x1 << 8,
        DTR_DSR     = 0x1 << 9,
        XON_XOFF    = 0x1 << 10
    };
}
