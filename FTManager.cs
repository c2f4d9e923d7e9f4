/*
 * Public facade in which the instance calls that list devices or open one by description, serial
 * number or device ID go to a private FTManagerImpl held by each FTManager. The static calls that
 * manage the VID/PID list and report the library version go to FTManagerImpl's static members. No
 * method adds logic, so results and exceptions come straight from FTManagerImpl.
 */
using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace CALVOLOR.D2xx.WinRT
{
    /// <summary>
    /// Instance members shared by FTManager and the FTManagerImpl it hands them to.
    /// </summary>
    internal interface IFTManagerClass
    {
        IList<Device.IFTDeviceInfoNode> GetDeviceList();
        Device.IFTDevice OpenByDescription(String description);
        Device.IFTDevice OpenBySerialNumber(String serialNumber);
        Device.IFTDevice OpenByDeviceID(String id);
    }

    /// <summary>
    /// Entry point for finding and opening devices; each call is handed to FTManagerImpl.
    /// </summary>
    public sealed class FTManager : IFTManagerClass
    {
        /// <summary>
        /// Readonly and created with the object, so every instance call on one FTManager reaches
        /// the same impl.
        /// </summary>
        private readonly FTManagerImpl manager = new FTManagerImpl();

        /// <summary>
        /// Static, so vendor and product ID pairs can be registered before any FTManager exists;
        /// the bool comes from FTManagerImpl unchanged.
        /// </summary>
        public static bool AddVIDPID(uint vendorId, uint productId)
        {
            return FTManagerImpl.AddVIDPID(vendorId, productId);
        }

        public static string GetLibraryVersion()
        {
            return FTManagerImpl.GetLibraryVersion();
        }

        public IList<Device.IFTDeviceInfoNode> GetDeviceList()
        {
            return manager.GetDeviceList();
        }

        public Device.IFTDevice OpenBySerialNumber(String serialNumber)
        {
            return manager.OpenBySerialNumber(serialNumber);
        }

        public Device.IFTDevice OpenByDescription(String description)
        {
            return manager.OpenByDescription(description);
        }

        public Device.IFTDevice OpenByDeviceID(String id)
        {
            return manager.OpenByDeviceID(id);
        }

        public static bool RemoveVIDPID(uint vendorId, uint productId)
        {
            return FTManagerImpl.RemoveVIDPID(vendorId, productId);
        }
    }
}
