using System.Windows.Threading;

namespace CYLABEX.Services;

/// <summary>
/// Runs an async call to its end from synchronous code. On a UI (Dispatcher) thread the dispatcher
/// keeps pumping while the call runs, so continuations that come back to the UI thread do not
/// deadlock it; elsewhere the call runs on the thread pool and is waited for.
/// </summary>
public static class UiWait
{
    public static T Run<T>(Func<Task<T>> work)
    {
        if (Dispatcher.FromThread(Thread.CurrentThread) is null)
            return Task.Run(work).GetAwaiter().GetResult();
        var task = work();
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }
        return task.GetAwaiter().GetResult();
    }
}
