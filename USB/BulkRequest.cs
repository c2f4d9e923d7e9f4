/*
 * Exposes a bulk USB channel as a Windows Runtime class that callers in other WinRT languages can
 * activate and call. The BulkRequest constructor, published through IBulkRequestFactory, builds a
 * CalvolorBulkChannel from an in pipe and an out pipe. Every member of IBulkRequestClass on
 * BulkRequest forwards straight to that channel with the same arguments and return value. Close
 * disposes the channel, and the class holds no state of its own beyond that one channel reference.
 */
#pragma warning disable 0108
namespace CALVOLOR.D2xx.WinRT.USB
{
    /// <summary>
    /// ExclusiveTo ties this interface to BulkRequest alone, and the Guid gives it a fixed
    /// interface identity in metadata, so changing the Guid or any member signature changes the
    /// contract that callers in other languages see.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::CALVOLOR.D2xx.WinRT.USB.BulkRequest))]
    [global::Windows.Foundation.Metadata.VersionAttribute(16908288)]
    [global::Windows.Foundation.Metadata.GuidAttribute(0x7E93236E, 0x5D75, 0x5EE0, 0x78, 0x74, 0x40, 0xD8, 0x21, 0x4D, 0x08, 0xD1)]
    internal interface IBulkRequestClass
    {
        bool Purge([global::System.Runtime.InteropServices.In] bool rx, [global::System.Runtime.InteropServices.In] bool tx);
        /// <summary>
        /// Out together with WriteOnlyArray marks buf as an array the callee fills rather than
        /// reads; the returned operation yields the uint result produced by the channel.
        /// </summary>
        global::Windows.Foundation.IAsyncOperation<uint> Read([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.WindowsRuntime.WriteOnlyArrayAttribute] byte[] buf, [global::System.Runtime.InteropServices.In] uint length);
        bool RestartInTask();
        bool SetTimeouts([global::System.Runtime.InteropServices.In] ushort readTimeout, [global::System.Runtime.InteropServices.In] ushort writeTimeout);
        bool StartInTask();
        bool StopInTask();
        /// <summary>
        /// ReadOnlyArray marks buf as input the callee only reads, the mirror image of Read.
        /// </summary>
        global::Windows.Foundation.IAsyncOperation<uint> Write([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.WindowsRuntime.ReadOnlyArrayAttribute] byte[] buf, [global::System.Runtime.InteropServices.In] uint length);
    }
}
namespace CALVOLOR.D2xx.WinRT.USB
{
    /// <summary>
    /// Factory interface named by the Activatable attribute on BulkRequest; CreateBulkRequest is
    /// how the public two-pipe constructor appears to Windows Runtime callers.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::CALVOLOR.D2xx.WinRT.USB.BulkRequest))]
    [global::Windows.Foundation.Metadata.VersionAttribute(16908288)]
    [global::Windows.Foundation.Metadata.GuidAttribute(0x3A119FAE, 0xD26E, 0x54CE, 0x5A, 0xF0, 0x17, 0x5D, 0x1C, 0xD4, 0xD7, 0xC4)]
    internal interface IBulkRequestFactory
    {
        global::CALVOLOR.D2xx.WinRT.USB.BulkRequest CreateBulkRequest([global::System.Runtime.InteropServices.In] global::Windows.Devices.Usb.UsbBulkInPipe usbBulkIn, [global::System.Runtime.InteropServices.In] global::Windows.Devices.Usb.UsbBulkOutPipe usbBulkOut);
    }
}
namespace CALVOLOR.D2xx.WinRT.USB
{
    /// <summary>
    /// Agile marshaling with the Both threading model lets an instance be called from any thread
    /// without a proxy, so callers may reach the channel from any thread.
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16908288)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(typeof(global::CALVOLOR.D2xx.WinRT.USB.IBulkRequestFactory), 16908288)]
    public sealed class BulkRequest : global::Windows.Foundation.IClosable, global::CALVOLOR.D2xx.WinRT.USB.IBulkRequestClass, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// Created once in the constructor and never replaced; every instance member, including
        /// Close, goes through it.
        /// </summary>
        private readonly global::CALVOLOR.D2xx.WinRT.USB.CalvolorBulkChannel impl;

        // Method(s) from implemented interface(s):
        public bool Purge([global::System.Runtime.InteropServices.In] bool rx, [global::System.Runtime.InteropServices.In] bool tx) { return impl.Purge(rx, tx); }
        public global::Windows.Foundation.IAsyncOperation<uint> Read([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.WindowsRuntime.WriteOnlyArrayAttribute] byte[] buf, [global::System.Runtime.InteropServices.In] uint length) { return impl.Read(buf, length); }
        public bool RestartInTask() { return impl.RestartInTask(); }
        public bool SetTimeouts([global::System.Runtime.InteropServices.In] ushort readTimeout, [global::System.Runtime.InteropServices.In] ushort writeTimeout) { return impl.SetTimeouts(readTimeout, writeTimeout); }
        public bool StartInTask() { return impl.StartInTask(); }
        public bool StopInTask() { return impl.StopInTask(); }
        public global::Windows.Foundation.IAsyncOperation<uint> Write([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.WindowsRuntime.ReadOnlyArrayAttribute] byte[] buf, [global::System.Runtime.InteropServices.In] uint length) { return impl.Write(buf, length); }

        /// <summary>
        /// Close is the IClosable member; it disposes the channel while the impl reference itself
        /// stays set.
        /// </summary>
        public void Close() { impl.Dispose(); }

        /// <summary>
        /// The explicit IStringable member calls the inherited object.ToString, which returns the
        /// full type name because BulkRequest does not override it.
        /// </summary>
        string Windows.Foundation.IStringable.ToString() { return ToString(); }

        public BulkRequest([global::System.Runtime.InteropServices.In] global::Windows.Devices.Usb.UsbBulkInPipe usbBulkIn, [global::System.Runtime.InteropServices.In] global::Windows.Devices.Usb.UsbBulkOutPipe usbBulkOut) { impl = new global::CALVOLOR.D2xx.WinRT.USB.CalvolorBulkChannel(usbBulkIn, usbBulkOut); }
    }
}
