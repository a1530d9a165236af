// Stand-in for the phone's main (UI) thread, which plain net10.0 does not have: one thread that
// runs the queued actions in order, used as MAUI's MainThread and as its Dispatcher.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace OS.OBDII.Stubs.Platform;

public sealed class MainThreadStandIn : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;

    public MainThreadStandIn()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "Main thread stand-in" };
        thread.Start();
    }

    public bool IsMainThread => Thread.CurrentThread == thread;

    public bool IsDispatchRequired => !IsMainThread;

    private void Run()
    {
        foreach (var action in queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // An exception from a queued action is only logged and the loop goes on, whereas
                // on a device an unhandled exception on the UI thread ends the app.
                Console.Error.WriteLine($"Main thread: {ex}");
            }
        }
    }

    public void BeginInvoke(Action action) => queue.Add(action);

    /// <summary>
    /// Runs the function on the main thread and waits for its result.
    /// </summary>
    public T Invoke<T>(Func<T> function)
    {
        if (IsMainThread)
            return function();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            try { done.SetResult(function()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => queue.Add(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>
    /// Every thread gets this dispatcher here, whereas MAUI gives null on a thread that has none,
    /// such as a background thread.
    /// </summary>
    public IDispatcher GetForCurrentThread() => this;

    private sealed class Timer : IDispatcherTimer
    {
        private readonly MainThreadStandIn owner;
        private System.Threading.Timer timer;

        public Timer(MainThreadStandIn owner) => this.owner = owner;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            timer = new System.Threading.Timer(_ => owner.Dispatch(() =>
            {
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
