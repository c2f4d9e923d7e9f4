// Stand-in for the application model, dispatcher, thread pool and XAML binding members the
// library calls. A console host has no window: the dispatcher runs each handler inline.
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Core;

namespace Windows.ApplicationModel.Core
{
    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }

    public sealed class CoreApplicationView
    {
        public CoreWindow CoreWindow { get; } = new CoreWindow();
    }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }

    public delegate void DispatchedHandler();

    public sealed class CoreWindow
    {
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }

    public sealed class CoreDispatcher
    {
        /// <summary>
        /// Runs the handler before it returns.
        /// </summary>
        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            return AsyncInfo<object>.RunInline(() =>
            {
                agileCallback();
                return null;
            });
        }
    }
}

namespace Windows.System.Threading
{
    public enum WorkItemPriority { Low = -1, Normal = 0, High = 1 }

    public delegate void WorkItemHandler(IAsyncAction operation);

    public static class ThreadPool
    {
        /// <summary>
        /// Runs the work item on a thread of its own; the action completes when the handler
        /// returns.
        /// </summary>
        public static IAsyncAction RunAsync(WorkItemHandler handler, WorkItemPriority priority)
        {
            var done = new TaskCompletionSource<object>();
            var action = new AsyncInfo<object>(token => done.Task);
            new Thread(() =>
            {
                handler(action);
                done.SetResult(null);
            }) { IsBackground = true }.Start();
            return action;
        }
    }
}

namespace Windows.UI.Xaml.Data
{
    public interface INotifyPropertyChanged : global::System.ComponentModel.INotifyPropertyChanged { }
}
