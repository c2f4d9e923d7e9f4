using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace CALVOLOR.D2xx.WinRT
{
    /// <summary>
    /// Instance members shared by FTManager and the FTManager2 it hands them to.
    /// </summary>
    internal interface IFTManagerClass
    {
        IList<Device.IFTDeviceInfoNode> GetDeviceList();
        Device.IFTDevice OpenByDescription(String description);
        Device.IFTDevice OpenBySerialNumber(String serialNumber);
        Device.IFTDevice OpenByDeviceID(String id);
    }

    /// <summary>
    /// Entry point for finding and opening devices; each call is handed to FTManager2.
    /// </summary>
    public sealed class FTManager : IFTManagerClass
    {
        private readonly FTManager2 manager = new FTManager2();

        public static bool AddVIDPID(uint vendorId, uint productId)
        {
            return FTManager2.AddVIDPID(vendorId, productId);
        }

        public static string GetLibraryVersion()
        {
            return FTManager2.GetLibraryVersion();
        }

        public IList<Device.IFTDeviceInfoNode> GetDeviceList()
        {
            return manager.GetDeviceList();
        }

        public Device.IFTDevice OpenBySerialNumber(String serialNumber)
        {
            Device.IFTDevice _ftDevice;

            _ftDevice = manager.OpenBySerialNumber(serialNumber);

            return _ftDevice;
        }

        public Device.IFTDevice OpenByDescription(String description)
        {
            Device.IFTDevice _ftDevice;

            _ftDevice = manager.OpenByDescription(description);

            return _ftDevice;
        }

        public Device.IFTDevice OpenByDeviceID(String id)
        {
            Device.IFTDevice _ftDevice;

            _ftDevice = manager.OpenByDeviceID(id);

            return _ftDevice;
        }

        public static bool RemoveVIDPID(uint vendorId, uint productId)
        {
            return FTManager2.RemoveVIDPID(vendorId, productId);
        }
    }
}
