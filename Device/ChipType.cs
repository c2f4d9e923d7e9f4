/*
 * Internal chip-type numbering that starts at zero and counts up by one.
 */
namespace CALVOLOR.D2xx.WinRT.Device
{
    enum ChipType
    {
        FT232AM = 0x0,
        FT232BM,
        FT2232D,
        FT232R,
        FT245R,
        FT2232H,
        FT4232H,
        FT232H,
        FTXSeries
    };
}
