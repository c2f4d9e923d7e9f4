// Stand-in for the Windows Runtime foundation members the library calls: async operations and
// actions over .NET tasks, the metadata attributes of its runtime classes, the task extensions and
// the buffer extensions. Windows does not exist on this machine.
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>
    /// This stub declares no members, unlike the Windows Runtime interface, which has GetResults,
    /// Completed and the IAsyncInfo members; the result is reachable only through AsTask or await.
    /// </summary>
    public interface IAsyncOperation<TResult> { }

    /// <summary>
    /// This stub also declares no members, unlike the platform interface, which has GetResults and
    /// Completed.
    /// </summary>
    public interface IAsyncAction { }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IClosable
    {
        void Close();
    }

    public interface IStringable
    {
        string ToString();
    }

    /// <summary>
    /// An operation or action over a task. The start function gets a token that Cancel sets, so
    /// an operation that watches it stops without taking its result.
    /// </summary>
    internal sealed class AsyncInfo<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        internal AsyncInfo(Func<CancellationToken, Task<TResult>> start)
        {
            Task = start(cancel.Token);
        }

        internal Task<TResult> Task { get; }

        /// <summary>
        /// Runs the work before it returns; the operation carries its result or what it threw.
        /// </summary>
        internal static AsyncInfo<TResult> RunInline(Func<TResult> work)
        {
            Task<TResult> done;
            try
            {
                done = global::System.Threading.Tasks.Task.FromResult(work());
            }
            catch (Exception e)
            {
                done = global::System.Threading.Tasks.Task.FromException<TResult>(e);
            }
            return new AsyncInfo<TResult>(token => done);
        }

        internal Task<TResult> AsTask(CancellationToken token)
        {
            // A completed operation keeps its result whatever the token says.
            if (!Task.IsCompleted && token.CanBeCanceled)
            {
                token.Register(cancel.Cancel);
            }
            return Task;
        }
    }
}

namespace Windows.Foundation.Metadata
{
    public enum MarshalingType { None = 1, Agile = 2, Standard = 3 }

    public enum ThreadingModel { STA = 1, MTA = 2, Both = 3 }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ExclusiveToAttribute : Attribute
    {
        public ExclusiveToAttribute(Type typeName) { }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class VersionAttribute : Attribute
    {
        public VersionAttribute(uint version) { }
    }

    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Delegate)]
    public sealed class GuidAttribute : Attribute
    {
        public GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MarshalingBehaviorAttribute : Attribute
    {
        public MarshalingBehaviorAttribute(MarshalingType behavior) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ThreadingAttribute : Attribute
    {
        public ThreadingAttribute(ThreadingModel model) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(Type type, uint version) { }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source)
        {
            return new AsyncInfo<TResult>(token => source);
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return AsTask(source, CancellationToken.None);
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            // This stub casts to AsyncInfo, so any other implementation throws
            // InvalidCastException, while the library extension accepts any operation.
            return ((AsyncInfo<TResult>)source).AsTask(cancellationToken);
        }

        public static Task AsTask(this IAsyncAction source)
        {
            return AsTask(source, CancellationToken.None);
        }

        public static Task AsTask(this IAsyncAction source, CancellationToken cancellationToken)
        {
            // The same cast applies here: only actions built as AsyncInfo<object> convert, and any
            // other throws.
            return ((AsyncInfo<object>)source).AsTask(cancellationToken);
        }

        public static System.Runtime.CompilerServices.TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static System.Runtime.CompilerServices.TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ReadOnlyArrayAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class WriteOnlyArrayAttribute : Attribute { }

    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source)
        {
            var bytes = new byte[source.Length];
            // This stub casts to its own Buffer, so another IBuffer implementation throws, unlike
            // the library method, which copies from any buffer.
            Array.Copy(((global::Windows.Storage.Streams.Buffer)source).Bytes, bytes, bytes.Length);
            return bytes;
        }

        public static IBuffer AsBuffer(this byte[] source)
        {
            return new global::Windows.Storage.Streams.Buffer(source);
        }
    }
}
