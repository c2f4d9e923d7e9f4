/*
 * Declares the contract for an opened device and for its list entry. A device exposes its info
 * node, its open state and a chip ID, and offers serial line settings, modem lines, bit modes, raw
 * reads and writes, and EEPROM word, image and user-area access. Most operations return WinRT
 * IAsyncOperation results, while the setting getters, timeouts, purge, and queue and modem status
 * calls are synchronous. Both the device and the info node carry property-change notification for
 * XAML data binding.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.UI.Xaml.Data;

namespace CALVOLOR.D2xx.WinRT.Device
{
	/// <summary>
	/// INotifyPropertyChanged here is the Windows.UI.Xaml.Data interface rather than the
	/// System.ComponentModel one, so implementers must provide that interface's PropertyChanged
	/// event.
	/// </summary>
	public interface IFTDevice : Windows.UI.Xaml.Data.INotifyPropertyChanged
	{
		IFTDeviceInfoNode DeviceInfoNode { get; }
		bool IsOpen { get; }
		IChipId ChipId { get; }

		void Close();

		IAsyncOperation<Boolean> ResetAsync();
		IAsyncOperation<Boolean> SetBaudRateAsync(uint baudRate);
		UInt32 GetBaudRate();
		IAsyncOperation<Boolean> SetBreakOnAsync();
		IAsyncOperation<Boolean> SetBreakOffAsync();
		IAsyncOperation<Boolean> SetDataCharacteristicsAsync(DataBits wordLength, StopBits stopBits, Parity parity);
		DataBits GetWordLength();
		StopBits GetStopBits();
		Parity GetParity();
		IAsyncOperation<Boolean> SetFlowControlAsync(FlowControl flowCtrl, byte xOn, byte xOff);
		FlowControl GetFlowControl();
		IAsyncOperation<Boolean> SetBitModeAsync(BitMode mode, byte mask);
		Boolean SetTimeouts(UInt16 readTimeout, UInt16 writeTimeout);
		IAsyncOperation<Boolean> SetDtrAsync();
		IAsyncOperation<Boolean> ClearDtrAsync();
		IAsyncOperation<Boolean> SetRtsAsync();
		IAsyncOperation<Boolean> ClearRtsAsync();
		UInt32 GetModemStatus();
		UInt32 GetQueueStatus();
		IAsyncOperation<byte> GetBitModeAsync();
		IAsyncOperation<Boolean> SetLatencyTimerAsync(byte timer);
		IAsyncOperation<byte> GetLatencyTimerAsync();
		Boolean Purge(Boolean purgeRx, Boolean purgeTx);
		/// <summary>
		/// WriteOnlyArray lets the callee fill the caller's buffer across the WinRT boundary, while
		/// ReadOnlyArray on WriteAsync only passes the buffer in; each result is a uint count.
		/// </summary>
		IAsyncOperation<UInt32> ReadAsync([WriteOnlyArray] byte[] buf, uint bytesToRead);
		IAsyncOperation<uint> WriteAsync([ReadOnlyArray] byte[] buf, uint bytesToWrite);

		Boolean StopInTask();
		Boolean RestartInTask();

		IAsyncOperation<UInt16> EepromReadWordAsync(UInt16 offset);
		IAsyncOperation<Boolean> EepromWriteWordAsync(UInt16 offset, UInt16 val);
		IAsyncOperation<EEPROM.IFT_EEPROM> EepromReadAsync();
		IAsyncOperation<Boolean> EepromProgramAsync(EEPROM.IFT_EEPROM eeData);
		IAsyncOperation<Boolean> EepromEraseAsync();
		IAsyncOperation<UInt16> EepromGetUserAreaSizeAsync();
		/// <summary>
		/// Same array marshalling as ReadAsync and WriteAsync, applied to 16-bit words with a
		/// UInt16 length and result.
		/// </summary>
		IAsyncOperation<UInt16> EepromReadUserAreaAsync([WriteOnlyArray] UInt16[] data, UInt16 length);
		IAsyncOperation<UInt16> EepromWriteUserAreaAsync([ReadOnlyArray] UInt16[] data, UInt16 length);
	}

	public interface IChipId
	{
		IAsyncOperation<uint> GetId();
	}

	public interface IFTDeviceInfoNode : Windows.UI.Xaml.Data.INotifyPropertyChanged
	{
		String Manufacturer { get; }
		String Description { get; }
		String SerialNumber { get; }
		String DeviceId { get; }
		bool IsOpen { get; }
	}
}
