using System;
using Windows.Foundation;

namespace CALVOLOR.D2xx.WinRT
{
    /// <summary>
    /// Entry point for finding and opening devices; each Open method returns whatever the USB layer
    /// hands back, with no extra checks here.
    /// </summary>
    public sealed class FTManager
    {
        /// <summary>
        /// Always reports success and ignores both IDs, so no vendor or product filter is changed.
        /// </summary>
        public static bool AddVIDPID(uint vendorId, uint productId)
        {
            return true;
        }

        public static string GetLibraryVersion()
        {
            return "1.1.23.1";
        }

        /// <summary>
        /// Matching and the result when nothing matches are decided by the USB layer, not here.
        /// </summary>
        public Device.IFTDevice OpenBySerialNumber(String serialNumber)
        {
            Device.FTDevice _ftDevice;

            _ftDevice = USB.FTUSBDevice.OpenBySerialNumber(serialNumber);

            return _ftDevice;
        }

        public Device.IFTDevice OpenByDescription(String description)
        {
            Device.FTDevice _ftDevice;

            _ftDevice = USB.FTUSBDevice.OpenByDescription(description);

            return _ftDevice;
        }

        public Device.IFTDevice OpenByDeviceID(String id)
        {
            Device.FTDevice _ftDevice;

            _ftDevice = USB.FTUSBDevice.OpenByDeviceID(id);

            return _ftDevice;
        }

        /// <summary>
        /// Always reports success without removing anything, mirroring AddVIDPID.
        /// </summary>
        public static bool RemoveVIDPID(uint vendorId, uint productId)
        {
            return true;
        }
    }
}
