/*
 * Drives a USB serial adapter through WinRT, using vendor control requests to configure the port
 * and a bulk channel to move data. It also reads, verifies and programs the adapter's
 * configuration memory. Subclasses supply the baud-rate and bit-mode requests and the memory size
 * and layout. Open must run first: it builds the bulk channel from pipes a subclass has set, marks
 * the device open, resets it, starts the inbound task and applies 9600 8N1 with no flow control.
 * Most later calls check the open state first. Port settings are cached under one static lock, and
 * IsOpen changes are raised on the UI dispatcher.
 */
using System;
using System.ComponentModel;
using CALVOLOR.D2xx.WinRT.USB;
using Windows.ApplicationModel.Core;
using Windows.Devices.Usb;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI.Core;

namespace CALVOLOR.D2xx.WinRT.Device
{
    using Device.EEPROM;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Threading.Tasks;

    internal abstract class FTDevice : IFTDevice, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Created in the constructor from the same control request, so memory access works before
        /// Open; the user-area and checksum code reads its size and connection flag.
        /// </summary>
        protected DeviceEEPROM eeprom;

        /// <summary>
        /// Set in the constructor and not otherwise used by the members here.
        /// </summary>
        protected UsbDevice usbDevice;
        protected ControlRequest controlRequest;
        /// <summary>
        /// Null until Open runs; data, timeout, purge and status calls go through it.
        /// </summary>
        protected CalvolorBulkChannel bulkRequest;
        protected bool isOpen;
        /// <summary>
        /// Open passes these pipes to the bulk channel, so they must already be assigned when Open
        /// runs.
        /// </summary>
        protected UsbBulkInPipe usbBulkIn;
        protected UsbBulkOutPipe usbBulkOut;

        internal enum VENDOR_REQUEST
        {
            RESET = 0x00,       // Reset port
            MODEM_CTRL = 0x01,  // Set the modem control register	
            SET_FLOW_CONTROL = 0x02,    // Set flow control register
            SET_BAUD_RATE = 0x03,       // Set baud rate
            SET_DATA = 0x04,    // Set the data characteristics of the port
            GET_MODEM_STATUS = 0x05,    // Retrieve current value of modem status register
            SET_EVENT_CHAR = 0x06,      // Set the event character
            SET_ERROR_CHAR = 0x07,      // Set the error character
            SET_LATENCY_TIMER = 0x09,   // Set the latency timer
            GET_LATENCY_TIMER = 0x0A,   // Get the latency timer
            SET_BIT_MODE = 0x0B,        // Set bitbang mode
            GET_BIT_MODE = 0x0C,        // Get pin state

            READ_EE = 0x90,    // Read EEPROM
            WRITE_EE = 0x91,   // Write EEPROM
            ERASE_EE = 0x92,   // Erase EEPROM
        };

        /// <summary>
        /// Only FULL_SPEED is used here, as the clock that CalculateBaudDivisor divides.
        /// </summary>
        internal enum FT_CLOCK_RATE : uint
        {
            FULL_SPEED = 3000000,   // 3,000,000 baud
            HI_SPEED = 12000000    // 12,000,000
        };

        internal enum FT_CHANNELS
        {
            PORT_A = 0x01,            // == INTERFACE_ID A	
            PORT_B = 0x02,            // == INTERFACE_ID B
            PORT_C = 0x03,            // == INTERFACE_ID C
            PORT_D = 0x04             // == INTERFACE_ID D
        };

        /// <summary>
        /// Static, so one lock covers the cached settings of every device instance, not just this
        /// one.
        /// </summary>
        protected static readonly object syncLock = new object();

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract IAsyncOperation<bool> SetBaudRateAsync(uint baudRate);
        public abstract IAsyncOperation<bool> SetBitModeAsync(BitMode mode, byte mask);

        protected abstract Task<uint> GetEepromSize();
        protected abstract IFT_EEPROM ParseEepromData(ushort[] data);
        protected abstract ushort[] GenerateEepromData(IFT_EEPROM ee);

        /// <summary>
        /// Only stores its inputs and builds the memory helper; no USB traffic happens until Open.
        /// </summary>
        public FTDevice(IFTDeviceInfoNode node, UsbDevice dev, ControlRequest control)
        {
            DeviceInfoNode = node;
            usbDevice = dev;
            controlRequest = control;
            eeprom = new DeviceEEPROM(controlRequest);
        }

        /// <summary>
        /// Marshals the event onto the main view's dispatcher so UI bindings see it on their own
        /// thread. The method is async void and swallows any exception, for example when there is
        /// no main window, so callers never see a failure.
        /// </summary>
        protected async void OnPropertyChanged(string name)
        {
            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync
                    (CoreDispatcherPriority.Normal, () =>
                {
                    var handler = PropertyChanged;
                    if (handler != null)
                    {
                        handler(this, new PropertyChangedEventArgs(name));
                    }
                });
            }
            catch { }
        }

        #region Properties
        public IFTDeviceInfoNode DeviceInfoNode { get; protected set; }
        /// <summary>
        /// Passed as the index, or OR'd into it, on every vendor request, which selects the port on
        /// a multi-port chip.
        /// </summary>
        protected int InterfaceId { get; set; }

        public bool IsOpen
        {
            get
            {
                return isOpen;
            }
            // DeviceInfoNode must be an FTDeviceInfoNode; with any other type the cast yields null
            // and this setter throws.
            protected set
            {
                isOpen = value;
                (DeviceInfoNode as FTDeviceInfoNode).IsOpen = value;
                OnPropertyChanged("IsOpen");
            }
        }

        protected uint baudRate;
        /// <summary>
        /// Each access takes syncLock, but only single reads and writes are atomic; a
        /// read-modify-write across two settings is not.
        /// </summary>
        protected uint BaudRate
        {
            get
            {
                lock (syncLock)
                {
                    return this.baudRate;
                }
            }
            set
            {
                lock (syncLock)
                {
                    this.baudRate = value;
                }
            }
        }

        protected DataBits wordLength;
        protected DataBits WordLength
        {
            get
            {
                lock (syncLock)
                {
                    return this.wordLength;
                }
            }
            set
            {
                lock (syncLock)
                {
                    this.wordLength = value;
                }
            }
        }

        protected StopBits stopBits;
        protected StopBits StopBits
        {
            get
            {
                lock (syncLock)
                {
                    return this.stopBits;
                }
            }
            set
            {
                lock (syncLock)
                {
                    this.stopBits = value;
                }
            }
        }

        protected Parity parity;
        protected Parity Parity
        {
            get
            {
                lock (syncLock)
                {
                    return this.parity;
                }
            }
            set
            {
                lock (syncLock)
                {
                    this.parity = value;
                }
            }
        }

        protected FlowControl flowControl;
        protected FlowControl FlowControl
        {
            get
            {
                lock (syncLock)
                {
                    return this.flowControl;
                }
            }
            set
            {
                lock (syncLock)
                {
                    this.flowControl = value;
                }
            }
        }

        #endregion
        #region IDevice
        /// <summary>
        /// Returns null rather than throwing when the device is already open or the inbound task
        /// cannot start.
        /// </summary>
        public virtual IFTDevice Open()
        {
            if (IsOpen)
            {
                return null;
            }

            bulkRequest = new CalvolorBulkChannel(usbBulkIn, usbBulkOut);

            if (bulkRequest == null)
            {
                return null;
            }

            // Must be set before ResetAsync, because ResetAsync calls CheckDeviceOpen and would
            // throw otherwise.
            IsOpen = true;

            // Blocks the calling thread until the reset control request finishes.
            ResetAsync().AsTask().Wait();

            if (!bulkRequest.StartInTask())
            {
                // Close marks the device closed and disposes the channel, so a failed Open leaves
                // nothing running.
                Close();
                return null;
            }

            for (int i = 0; i < 6; i++)
            {
                ResetAsync().AsTask().Wait();
            }

            // Fills the cached word length, parity and stop bits, which the break calls later
            // reuse.
            SetDefaultSettings();

            return this;
        }

        private void SetDefaultSettings()
        {
            // Runs the three requests in order on a worker and blocks until all finish; their bool
            // results are not checked.
            Task.Run(async () =>
            {
                await SetBaudRateAsync(9600);
                await SetDataCharacteristicsAsync(DataBits.BITS_8, StopBits.BITS_1, Parity.NONE);
                await SetFlowControlAsync(FlowControl.NONE, 0, 0);
            }).Wait();
        }

        /// <summary>
        /// After Close the same instance can be opened again, since Open builds a new bulk channel.
        /// </summary>
        public void Close()
        {
            IsOpen = false;
            Dispose();
        }

        public void Dispose()
        {
            if (bulkRequest != null)
            {
                bulkRequest.Dispose();
            }
        }

        protected void CheckDeviceOpen()
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException(String.Format("Device: {0} is not open - operation failed.", DeviceInfoNode.Description));
            }
        }

        public uint GetBaudRate()
        {
            CheckDeviceOpen();
            return BaudRate;
        }

        public StopBits GetStopBits()
        {
            CheckDeviceOpen();
            return StopBits;
        }

        public DataBits GetWordLength()
        {
            CheckDeviceOpen();
            return WordLength;
        }

        public FlowControl GetFlowControl()
        {
            CheckDeviceOpen();
            return FlowControl;
        }

        public Parity GetParity()
        {
            CheckDeviceOpen();
            return Parity;
        }

        /// <summary>
        /// The divisor is clock/baud, rounded to the nearest eighth; the whole part goes to divisor
        /// and the eighth code to subIntDivisor. Example for 9600: 3000000/9600 = 312.5, which is
        /// already a multiple of 0.125, so divisor 312 and code 1. For 115200: 26.04 rounds to
        /// 26.0, so divisor 26 and code 0. In the 3M and 2M bands, subIntDivisor is left as the
        /// caller passed it.
        /// </summary>
        protected virtual bool CalculateBaudDivisor(uint baudRate, ref uint divisor, ref uint subIntDivisor)
        {
            // if baud rate is in the 3% band around 3Mbaud assume 3Mbaud
            uint clockRate;

            clockRate = (uint)FT_CLOCK_RATE.FULL_SPEED;

            if (baudRate >= 2910000 && baudRate <= 3090000)
            {
                divisor = 0;
                return true;
            }

            // if baud rate is in the 3% band around 2Mbaud assume 2Mbaud
            if (baudRate >= 1940000 && baudRate <= 2060000)
            {
                divisor = 1;
                return true;
            }

            double divisorTemp;

            // A baud rate of 0 gives infinity here, which the range check rejects because it
            // exceeds 16383.
            divisorTemp = (double)clockRate / (double)baudRate;
            divisorTemp = Math.Round(divisorTemp / 0.125) * 0.125;
            // Rejected when the rounded divisor would make the real rate miss the request by 3% or
            // more.
            if (!IsWithinValidRange(clockRate, baudRate, divisorTemp))
            {
                return false;
            }

            subIntDivisor = GetSubIntDivisor(divisorTemp);
            divisor = (uint)divisorTemp;

            return true;
        }

        /// <summary>
        /// A divisor above 16383 fails, so requests below about 183 baud are refused. The band is
        /// exclusive: for 115200 the real rate is (uint)(3000000/26) = 115384, a ratio of 1.0016,
        /// which passes.
        /// </summary>
        protected bool IsWithinValidRange(uint clockRate, uint baudRate, double divisor)
        {
            if (divisor > 16383)
            {
                return false;
            }
            // The actual rate is truncated to a whole number before the ratio is taken.
            uint actualBaudRate = (uint)(clockRate / divisor);
            double accuracy = actualBaudRate / (double)baudRate;
            if (accuracy <= 0.97 || accuracy >= 1.03)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The fraction is scaled by 100 and truncated, so eighths map to 0, 12, 25, 37, 50, 62, 75
        /// and 87. Each maps to a 3-bit code; note the codes do not rise with the fraction. Since
        /// inputs are rounded to multiples of 0.125, which doubles hold exactly, the default case
        /// is reached only for other inputs.
        /// </summary>
        protected virtual uint GetSubIntDivisor(double divisor)
        {
            uint subDivisor = 0;
            double fraction = divisor - (int)(divisor);
            fraction *= 100;
            switch ((int)fraction)
            {
                case 0:
                    subDivisor = 0;
                    break;
                case 50:
                    subDivisor = 1;
                    break;
                case 25:
                    subDivisor = 2;
                    break;
                case 12:
                    subDivisor = 3;
                    break;
                case 37:
                    subDivisor = 4;
                    break;
                case 62:
                    subDivisor = 5;
                    break;
                case 75:
                    subDivisor = 6;
                    break;
                case 87:
                    subDivisor = 7;
                    break;
                default:
                    subDivisor = 0;
                    break;
            }

            return subDivisor;
        }

        /// <summary>
        /// Resets the selected port with value 0. The request runs on a worker thread and the bool
        /// reports whether it succeeded.
        /// </summary>
        public IAsyncOperation<bool> ResetAsync()
        {
            CheckDeviceOpen();

            return Task.Run(async () =>
            {
                return await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.Out,
                    (byte)VENDOR_REQUEST.RESET,
                    0,
                    (uint)InterfaceId,
                    0,
                    null
                );

            }).AsAsyncOperation();
        }

        /// <summary>
        /// Example: XON_XOFF with xOn 0x11 and xOff 0x13 sends value 0x1311. The mode is OR'd with
        /// InterfaceId into the index, so their bits must not overlap.
        /// </summary>
        public IAsyncOperation<bool> SetFlowControlAsync(FlowControl flowCtrl, byte xOn, byte xOff)
        {
            CheckDeviceOpen();

            // For XON_XOFF the value carries XOFF in the high byte and XON in the low byte;
            // other modes send 0.
            var value = (uint)0;
            var index = (uint)flowCtrl;
            if (flowCtrl == FlowControl.XON_XOFF)
            {
                value = (uint)(xOff << 8);
                value |= (uint)xOn;
            }
            // Cached before the request, so GetFlowControl reports the new mode even when the
            // request fails.
            FlowControl = flowCtrl;

            return Task.Run(async () =>
            {
                var ret = await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.Out,
                    (byte)VENDOR_REQUEST.SET_FLOW_CONTROL,
                    value,
                    index | (uint)InterfaceId,
                    0,
                    null
                );

                // A hardware handshake mode also asserts its own output line, RTS for RTS_CTS and
                // DTR for DTR_DSR, but only when the mode request succeeded.
                if(ret)
                {
                    if (flowCtrl == FlowControl.RTS_CTS)
                    {
                        ret = await SetRtsAsync();
                    }
                    else if (flowCtrl == FlowControl.DTR_DSR)
                    {
                        ret = await SetDtrAsync();
                    }
                }

                return ret;
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Packs the format into one value: word length in the low bits, parity from bit 8 and stop
        /// bits from bit 11. The break calls rebuild the same layout from the cached values, so
        /// they must be cached here.
        /// </summary>
        private async Task<bool> SetDataCharacteristics(DataBits wordLength, StopBits stopBits, Parity parity)
        {
            CheckDeviceOpen();

            var value = (uint)0;

            value = (uint)wordLength;
            value |= (uint)parity << 8;
            value |= (uint)stopBits << 11;

            // Cached before the request, so the getters and break calls use them even when the
            // request fails.
            WordLength = wordLength;
            Parity = parity;
            StopBits = stopBits;

            return await controlRequest.FtVendorRequest
            (
                UsbTransferDirection.Out,
                (byte)VENDOR_REQUEST.SET_DATA,
                value,
                (uint)InterfaceId,
                0,
                null
            );
        }

        public IAsyncOperation<bool> SetDataCharacteristicsAsync(DataBits wordLength, StopBits stopBits, Parity parity)
        {
            CheckDeviceOpen();
            return SetDataCharacteristics(wordLength, stopBits, parity).AsAsyncOperation();
        }

        /// <summary>
        /// Resends the current data format with bit 0x4000 added. The format comes from the cache,
        /// so it only matches the port once SetDataCharacteristics or Open has run.
        /// </summary>
        public IAsyncOperation<bool> SetBreakOnAsync()
        {
            CheckDeviceOpen();

            var value = (uint)0;
            value = (uint)WordLength;
            value |= (uint)Parity << 8;
            value |= (uint)StopBits << 11;
            value |= 0x4000; //SetBreak

            return Task.Run(async () =>
            {
                return await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.Out,
                    (byte)VENDOR_REQUEST.SET_DATA,
                    value,
                    (uint)InterfaceId,
                    0,
                    null
                );
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Resends the cached data format without 0x4000, which ends a break that SetBreakOnAsync
        /// started.
        /// </summary>
        public IAsyncOperation<bool> SetBreakOffAsync()
        {
            CheckDeviceOpen();
            var value = (uint)0;
            value = (uint)WordLength;
            value |= (uint)Parity << 8;
            value |= (uint)StopBits << 11;

            return Task.Run(async () =>
            {
                return await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.Out,
                    (byte)VENDOR_REQUEST.SET_DATA,
                    value,
                    (uint)InterfaceId,
                    0,
                    null
                );
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Timeouts are handed to the bulk channel and the method always reports success.
        /// </summary>
        public bool SetTimeouts(ushort readTimeout, ushort writeTimeout)
        {
            CheckDeviceOpen();
            bulkRequest.SetTimeouts(readTimeout, writeTimeout);

            return true;
        }

        /// <summary>
        /// The set and clear requests for DTR share 0x100 and differ only in bit 0; the RTS pair
        /// shares 0x200 and differs in bit 1.
        /// </summary>
        public IAsyncOperation<bool> SetDtrAsync()
        {
            CheckDeviceOpen();
            var value = (uint)0x101;

            return Task.Run(async () =>
            {
                return await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.Out,
                    (byte)VENDOR_REQUEST.MODEM_CTRL,
                    value,
                    (uint)InterfaceId,
                    0,
                    null
                );
            }).AsAsyncOperation();
        }

        public IAsyncOperation<bool> ClearDtrAsync()
        {
            CheckDeviceOpen();
            var value = (uint)0x100;

            return Task.Run(async () =>
            {
                return await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.Out,
                    (byte)VENDOR_REQUEST.MODEM_CTRL,
                    value,
                    (uint)InterfaceId,
                    0,
                    null
                );
            }).AsAsyncOperation();
        }

        public IAsyncOperation<bool> SetRtsAsync()
        {
            CheckDeviceOpen();
            var value = (uint)0x202;

            return Task.Run(async () =>
            {
                return await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.Out,
                    (byte)VENDOR_REQUEST.MODEM_CTRL,
                    value,
                    (uint)InterfaceId,
                    0,
                    null
                );
            }).AsAsyncOperation();
        }

        public IAsyncOperation<bool> ClearRtsAsync()
        {
            CheckDeviceOpen();
            var value = (uint)0x200;

            return Task.Run(async () =>
            {
                return await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.Out,
                    (byte)VENDOR_REQUEST.MODEM_CTRL,
                    value,
                    (uint)InterfaceId,
                    0,
                    null
                );
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Reads the status the bulk channel last recorded instead of sending a request, and checks
        /// nothing first, so bulkRequest must exist.
        /// </summary>
        public uint GetModemStatus()
        {
            return bulkRequest.ModemStatus;
        }

        public uint GetQueueStatus()
        {
            return bulkRequest.QueueStatus;
        }

        /// <summary>
        /// Reads one byte of pin state into a one-byte buffer; the request's bool result is not
        /// checked before the byte is returned.
        /// </summary>
        public IAsyncOperation<byte> GetBitModeAsync()
        {
            CheckDeviceOpen();

            return Task.Run(async () =>
            {
                var buffer = new Windows.Storage.Streams.Buffer(1);

                await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.In,
                    (byte)VENDOR_REQUEST.GET_BIT_MODE,
                    0,
                    (uint)InterfaceId,
                    1,
                    buffer
                );

                return buffer.ToArray()[0];
            }).AsAsyncOperation();
        }

        /// <summary>
        /// The timer byte travels as the request value; no range check is made here.
        /// </summary>
        public IAsyncOperation<bool> SetLatencyTimerAsync(byte timer)
        {
            CheckDeviceOpen();
            return Task.Run(async () =>
            {
                return await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.Out,
                    (byte)VENDOR_REQUEST.SET_LATENCY_TIMER,
                    timer,
                    (uint)InterfaceId,
                    0,
                    null
                );
            }).AsAsyncOperation();
        }

        public IAsyncOperation<byte> GetLatencyTimerAsync()
        {
            CheckDeviceOpen();
            return Task.Run(async () =>
            {
                var buffer = new Windows.Storage.Streams.Buffer(1);

                await controlRequest.FtVendorRequest
                (
                    UsbTransferDirection.In,
                    (byte)VENDOR_REQUEST.GET_LATENCY_TIMER,
                    0,
                    (uint)InterfaceId,
                    1,
                    buffer
                );

                return buffer.ToArray()[0];
            }).AsAsyncOperation();
        }

        public bool Purge(bool purgeRx, bool purgeTx)
        {
            CheckDeviceOpen();

            return bulkRequest.Purge(purgeRx, purgeTx);
        }

        /// <summary>
        /// Returns the channel's own operation directly, while WriteAsync wraps its call in a
        /// worker task.
        /// </summary>
        public IAsyncOperation<uint> ReadAsync(byte[] buf, uint bytesToRead)
        {
            CheckDeviceOpen();
            return bulkRequest.Read(buf, bytesToRead);
        }

        public IAsyncOperation<uint> WriteAsync(byte[] buf, uint bytesToWrite)
        {
            CheckDeviceOpen();

            return Task.Run(async() =>
                {
                    return await bulkRequest.Write(buf, bytesToWrite);
                }
            ).AsAsyncOperation();
        }

        public bool StopInTask()
        {
            CheckDeviceOpen();

            return bulkRequest.StopInTask();
        }

        public bool RestartInTask()
        {
            CheckDeviceOpen();

            return bulkRequest.RestartInTask();
        }

        #endregion

        #region Eeprom

        public IAsyncOperation<ushort> EepromReadWordAsync(ushort offset)
        {
            CheckDeviceOpen();
            return Task.Run(async () =>
            {
                return await eeprom.ReadWord(offset);
            }
            ).AsAsyncOperation();
        }

        public IAsyncOperation<bool> EepromWriteWordAsync(ushort offset, ushort val)
        {
            CheckDeviceOpen();

            return Task.Run(async () => await eeprom.WriteWord(offset, val)).AsAsyncOperation();
        }

        /// <summary>
        /// Runs a rotate-left XOR over the memory, starting from 0xAAAA; the result is zero only
        /// when the last word holds the running value computed over the words before it. Example of
        /// one step: 0xAAAA XOR 0 has its top bit set, so it rotates to 0x5555.
        /// </summary>
        internal async Task<bool> CheckDeviceEeprom()
        {
            UInt16 checkSum;
            checkSum = 0xAAAA;
            var size = await GetEepromSize();
            var data = new ushort[size];
            await eeprom.Read(data);

            for (int i = 0; i < (int)eeprom.EepromSize; i++)
            {
                // The X series keeps its user area, words 18 to 63, out of the checksum.
                if (i == 18 && this is FTXSeries.FTXSeries)
                {
                    i = 64;
                }
                checkSum = (UInt16)(checkSum ^ data[i]);

                // A 16-bit rotate left by one: the top bit that shifts out comes back in as bit 0.
                if ((checkSum & 0x8000) > 0)
                {
                    checkSum = (UInt16)(checkSum << 1);
                    checkSum = (UInt16)(checkSum | 1);
                }
                else
                {
                    checkSum = (UInt16)(checkSum << 1);
                }
            }

            if (checkSum == 0)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The header word's low byte is the length in bytes, including the 2-byte header, so the
        /// character count is bytes/2 - 1. Example: header 0x0312 gives 18 bytes and 8 characters
        /// read from addr+1. If an index runs past the array, the catch returns the characters
        /// gathered so far.
        /// </summary>
        protected string GetStringDescriptor(int addr, ushort[] dataRead)
        {
            string sOut = "";
            try
            {
                int length;
                int i;
                length = (dataRead[addr]) & 0x00ff;
                length = length / 2 - 1;
                // addr is incremented before the bound is computed, so the loop covers words
                // addr+1 to addr+length.
                for (i = (++addr); i < addr + length; i++)
                {
                    sOut += (char)(dataRead[i]);
                }
            }
            catch { }
            return sOut;
        }

        /// <summary>
        /// The high byte is stored halved, so it is doubled back into MaxPower. Example: 0x32A0
        /// gives MaxPower 100; low byte 0xA0 has 0x20 set and 0x40 clear, so remote wakeup is on
        /// and the device is not self-powered.
        /// </summary>
        protected void GetUSBConfig(IFT_EEPROM ee, ushort dataRead)
        {
            ushort uiBuf;
            byte ucBuf;
            uiBuf = (ushort)((dataRead >> 8));
            ee.MaxPower = (ushort)(2 * uiBuf);

            ucBuf = (byte)(dataRead & 0xff);

            if ((dataRead & (ushort)0x40) == 0x40)
                ee.SelfPowered = true;
            else
                ee.SelfPowered = false;

            if ((ucBuf & (ushort)0x20) == 0x20)
                ee.RemoteWakeupEnable = true;
            else
                ee.RemoteWakeupEnable = false;
        }

        protected void GetDeviceControl(IFT_EEPROM ee, ushort dataRead)
        {
            if ((dataRead & (ushort)0x4) == 0x4)
            {
                ee.PullDownEnable = true;
            }
            else
            {
                ee.PullDownEnable = false;
            }

            if ((dataRead & (ushort)0x8) == 0x8)
            {
                ee.SerialNumberEnable = true;
            }
            else
            {
                ee.SerialNumberEnable = false;
            }
        }

        /// <summary>
        /// Does the reverse of GetUSBConfig: 0x80 is always set, and MaxPower is halved into the
        /// high byte, so an odd value rounds down (101 becomes 50). Example: MaxPower 100 with
        /// remote wakeup gives 0x32A0.
        /// </summary>
        protected void SetUSBConfig(IFT_EEPROM ee, ref ushort data)
        {
            ushort attributes = 0, usBuf = 0;

            attributes |= 0x80;			//Bus Powered

            if (ee.RemoteWakeupEnable)
                attributes |= 0x20;

            if (ee.SelfPowered)
                attributes |= 0x40;			//Self Powered

            usBuf = ee.MaxPower;

            usBuf /= 2;

            usBuf <<= 8;

            data = (ushort)(usBuf | attributes);
        }

        /// <summary>
        /// Changes only bits 0x4 and 0x8 and keeps every other bit of data.
        /// </summary>
        protected void SetDeviceControl(IFT_EEPROM ee, ref ushort data)
        {

            if (ee.PullDownEnable)
            {
                data = (ushort)(data | 0x4);
            }
            else
            {
                data = (ushort)(data & ~0x4);
            }

            if (ee.SerialNumberEnable)
            {
                data = (ushort)(data | 0x8);
            }
            else
            {
                data = (ushort)(data & ~0x8);
            }
        }

        /// <summary>
        /// Writes a header word of 0x0300 plus the byte length, then one word per character, and
        /// leaves addrs just past the string so the next string can follow. Example: "AB" at word
        /// 0x0A gives byte length 6, pointer 0x0614 (0x0694 on a 64-word memory), header 0x0306 and
        /// characters in words 0x0B and 0x0C; addrs ends at 0x0D. A ptrAddress of 0 skips the
        /// pointer word.
        /// </summary>
        protected void SetStringDescriptor(string s, ushort[] data, int ptrAddress, ref int addrs)
        {
            bool is64 = eeprom.EepromSize == 64;
            int count = 0;
            int len = ((s.Length * 2) + 2);

            if (ptrAddress != 0)
            {
                data[ptrAddress] = (ushort)((len << 8) | (addrs * 2));
                //for 64 chip the string starts from 0x80
                if (is64)
                    data[ptrAddress] += 128;
            }

            var sArray = s.ToCharArray();
            data[addrs++] = (ushort)(len | 0x0300);
            len -= 2;
            len /= 2;
            while (count < len)
            {
                data[addrs] = sArray[count];
                count++;
                addrs++;
            }
        }

        /// <summary>
        /// A null image from the subclass or any exception during programming is reported as false
        /// rather than thrown.
        /// </summary>
        public virtual IAsyncOperation<bool> EepromProgramAsync(IFT_EEPROM eeData)
        {
            CheckDeviceOpen();
            return Task.Run(async () =>
            {
                try
                {
                    var data = GenerateEepromData(eeData);
                    if (data == null)
                    {
                        return false;
                    }

                    return await ProgramEepromDataAsync(data);
                }
                catch
                {
                    return false;
                }
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Returns null when the checksum check fails, so a blank or corrupted memory is never
        /// parsed.
        /// </summary>
        public virtual IAsyncOperation<IFT_EEPROM> EepromReadAsync()
        {
            CheckDeviceOpen();

            try
            {
                Func<Task<IFT_EEPROM>> DoWork = async delegate {
                    if (!await CheckDeviceEeprom())
                    {
                        return null;
                    }

                    return ParseEepromData(eeprom.EepromData);
                };
                return Task.Run<IFT_EEPROM>(DoWork).AsAsyncOperation();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes every word except the last, keeping the same rotate-XOR running value that
        /// CheckDeviceEeprom verifies, then stores that value in the last word. The result is false
        /// if any single write failed.
        /// </summary>
        protected virtual async Task<bool> ProgramEepromDataAsync(ushort[] data)
        {
            CheckDeviceOpen();

            ushort checkSum = 0xAAAA;
            ushort word = 0;
            uint writeToCheckSum = (uint)(eeprom.EepromSize - 1);
            bool written = true;

            //Generate checksum
            for (ushort addr = 0; addr < writeToCheckSum; addr++)
            {

                written &= await EepromWriteWordAsync(addr, data[addr]);

                word = (ushort)(data[addr] ^ checkSum);
                checkSum = (ushort)((word << 1) | (word >> 15));
            }

            return await EepromWriteWordAsync((ushort)writeToCheckSum, checkSum) && written;
        }

        /// <summary>
        /// Fills every word with 0xFFFF, including the checksum word; the per-word results are not
        /// combined into the return value.
        /// </summary>
        public virtual IAsyncOperation<bool> EepromEraseAsync()
        {
            CheckDeviceOpen();

            return Task.Run(async () =>
            {
                for (ushort addr = 0; addr < eeprom.EepromSize; addr++)
                {
                    await EepromWriteWordAsync(addr, 0xFFFF);
                }
                return true;
            }).AsAsyncOperation();
        }

        /// <summary>
        /// The last word holds the checksum, hence the -1. Example: a 128-word memory with the user
        /// area starting at word 90 gives 128 - 1 - 90 = 37 words. A memory that is not connected
        /// reports 0.
        /// </summary>
        public virtual IAsyncOperation<ushort> EepromGetUserAreaSizeAsync()
        {
            CheckDeviceOpen();

            return Task.Run(async () =>
            {
                if (!eeprom.EepromConnected)
                    return (ushort)0;

                var manStart = await FindUserAreaStart();
                var userSize = (ushort)(eeprom.EepromSize - 1 - manStart);
                return userSize;

            }).AsAsyncOperation();
        }

        protected virtual async Task<ushort> FindUserAreaStart()
        {
            ushort userAreaStart, manDescriptorLen, manStart;

            // Word 9 is tried first, and word 8 is used only when word 9 reads as zero.
            var tmp = await EepromReadWordAsync(0x9);

            if (tmp == 0)
            {
                tmp = await EepromReadWordAsync(0x8);
            }

            // A 64-word memory stores the pointer with 0x80 added (see SetStringDescriptor).
            if (eeprom.EepromSize == 64)
            {
                tmp -= 0x80;
            }

            // Low byte holds a byte address and high byte a length in bytes; both are halved into
            // words. Example: 0x12A0 gives start 80 and length 9, so the user area starts at word
            // 90.
            manStart = (ushort)((tmp & 0x00FF) / 2);
            manDescriptorLen = (ushort)((tmp & 0xFF00) >> 8);
            manDescriptorLen /= 2;

            userAreaStart = (ushort)(manStart + manDescriptorLen + 1);
            return userAreaStart;
        }

        /// <summary>
        /// The requested length is cut down to the user-area size, and the length actually used is
        /// returned.
        /// </summary>
        public virtual IAsyncOperation<ushort> EepromReadUserAreaAsync([WriteOnlyArray()] ushort[] data, ushort length)
        {
            CheckDeviceOpen();

            return Task.Run(async () =>
            {
                if (!eeprom.EepromConnected)
                    return (ushort)0;

                var userSize = await EepromGetUserAreaSizeAsync();
                if (length > userSize)
                {
                    length = userSize;
                }

                var start = await FindUserAreaStart();
                await eeprom.Read(data, start, (ushort)(start + length));
                return length;

            }).AsAsyncOperation();
        }

        public virtual IAsyncOperation<ushort> EepromWriteUserAreaAsync([ReadOnlyArray()] ushort[] data, ushort length)
        {
            CheckDeviceOpen();

            return Task.Run(async () =>
            {
                if (!eeprom.EepromConnected)
                    return (ushort)0;

                var readData = new ushort[eeprom.EepromSize];
                var userSize = await EepromGetUserAreaSizeAsync();
                if (length > userSize)
                {
                    length = userSize;
                }

                var start = await FindUserAreaStart();
                // After the user words are written, the whole memory is read back and reprogrammed
                // so that the checksum in the last word covers the new contents.
                await eeprom.WriteEeprom(data, start, (ushort)(start + length));

                await eeprom.Read(readData);
                await ProgramEepromDataAsync(readData);
                return length;
            }).AsAsyncOperation();
        }

        #endregion
        #region IDevice_EeSettings
        public virtual IChipId ChipId { get; protected set; }
        #endregion
    }
}
