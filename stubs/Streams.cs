// Stand-in for the Windows.Storage.Streams members the library calls: a byte buffer, and a
// reader and writer over the bulk pipes of the simulated chip.
using System;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public sealed class Buffer : IBuffer
    {
        public Buffer(uint capacity)
        {
            Bytes = new byte[capacity];
        }

        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
            Length = (uint)bytes.Length;
        }

        internal byte[] Bytes { get; }

        public uint Capacity => (uint)Bytes.Length;

        public uint Length { get; set; }
    }

    public interface IInputStream { }

    public interface IOutputStream { }

    public enum InputStreamOptions { None, Partial }

    /// <summary>
    /// Loads packets of the pipe until count bytes are loaded, or only the next one with Partial;
    /// a load cancelled before its packet comes takes nothing from the pipe.
    /// </summary>
    public sealed class DataReader
    {
        private readonly StandIn.SimulatedChannel channel;
        private byte[] loaded = new byte[0];

        public DataReader(IInputStream inputStream)
        {
            channel = ((StandIn.PipeStream)inputStream).Channel;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            return new AsyncInfo<uint>(async token =>
            {
                do loaded = [.. loaded, .. await channel.ReadPacketAsync(count, token)];
                while (InputStreamOptions != InputStreamOptions.Partial && loaded.Length < count);
                return (uint)loaded.Length;
            });
        }

        public IBuffer ReadBuffer(uint length)
        {
            var bytes = new byte[length];
            Array.Copy(loaded, bytes, length);
            loaded = loaded[(int)length..];
            return new Buffer(bytes);
        }
    }

    public sealed class DataWriter
    {
        private readonly StandIn.SimulatedChannel channel;
        private byte[] pending = new byte[0];

        public DataWriter(IOutputStream outputStream)
        {
            channel = ((StandIn.PipeStream)outputStream).Channel;
        }

        public void WriteBuffer(IBuffer buffer, uint start, uint count)
        {
            var bytes = ((Buffer)buffer).Bytes;
            pending = [.. pending, .. bytes.AsSpan((int)start, (int)count)];
        }

        public IAsyncOperation<uint> StoreAsync()
        {
            var bytes = pending;
            pending = new byte[0];
            return AsyncInfo<uint>.RunInline(() =>
            {
                channel.Receive(bytes);
                return (uint)bytes.Length;
            });
        }
    }
}
