using CALVOLOR.D2xx.WinRT.Device.EEPROM;
using System;
using System.ComponentModel;
using Windows.UI.Core;
using Windows.ApplicationModel.Core;
using System.Runtime.CompilerServices;

namespace CALVOLOR.D2xx.WinRT.Device
{
    #region CLASSES

    /// <summary>
    /// The device information node manages a subset of information related to
    /// a FT Series device.
    /// </summary>
    class FTDeviceInfoNode : IFTDeviceInfoNode, INotifyPropertyChanged
    {
        #region FIELDS

        // The type of the device the node is linked to
        private ChipType deviceType;

        // A Boolean flag to signify if the device is opened
        private bool isOpen;

        #endregion

        #region INTERFACE PROPERTIES

        /// <summary>
        /// Raised through OnPropertyChanged on the main view dispatcher, so handlers run on the UI
        /// thread.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the open/close state of a device node
        /// </summary>
        public bool IsOpen 
        {
            get { return isOpen; }
            set { isOpen = value; OnPropertyChanged("IsOpen"); }
        }

        /// <summary>
        /// Gets the type of the device object that the device information node is attached to
        /// </summary>
        public ChipType DeviceType
        {
            get { return deviceType; }
            internal set { deviceType = value; }
        }

        /// <summary>
        /// Gets the manufacturer for the device object that the device information node is attached to
        /// </summary>
        public string Manufacturer { get; internal set; }

        /// <summary>
        /// Gets the description for the device object that the device information node is attached to.
        /// </summary>
        public string Description { get; internal set; }

        /// <summary>
        /// Gets the serial number of the device object that the device information node is attached to
        /// </summary>
        public string SerialNumber { get; internal set; }
        
        /// <summary>
        /// Gets the Id of the device object that the device information node is attached to
        /// </summary>
        public string DeviceId { get; internal set; }
        
        #endregion

        #region INTERNAL METHODS

        /// <summary>
        /// Notifies the PropertyChanged event handlers of a change to a property.
        /// </summary>
        /// <param name="name">The name of the change property.</param>
        protected async void OnPropertyChanged(string name)
        {
            // The handler is copied to a local before the null check so a subscriber removed
            // between the check and the call cannot cause a null reference.
            DispatchedHandler notifyChange = () =>
            {
                var handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            };

            // async void means callers cannot await or observe failure; any exception, for example
            // when no main window or dispatcher exists yet, is swallowed and the notification is
            // dropped.
            try
            {
                var shellDispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;

                // Queued at normal priority, so the event fires later than the property change and
                // after OnPropertyChanged has returned.
                await shellDispatcher.RunAsync(CoreDispatcherPriority.Normal, notifyChange);
            }
            catch
            { }
        }
        #endregion
    }
    #endregion
}
