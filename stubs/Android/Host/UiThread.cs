// Stand-in for Android's main (UI) thread and MAUI's Android dispatcher: one thread runs a queue of
// work, with a SynchronizationContext so that awaits resume on it.
using Microsoft.Maui.Dispatching;

namespace Android.StandIn;

public static class UiThread
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> s_queue = new();
    private static Thread? s_thread;

    public static bool IsCurrent => Thread.CurrentThread == s_thread;

    internal static void Start()
    {
        if (s_thread is not null)
            return;
        s_thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        s_thread.Start();
    }

    public static void Post(Action action) => s_queue.Add(action);

    /// <summary>
    /// Runs the function on the UI thread and waits for it; exceptions reach the caller.
    /// </summary>
    public static T Invoke<T>(Func<T> func)
    {
        if (IsCurrent)
            return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public static void Invoke(Action action) => Invoke(() => { action(); return true; });

    private static void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new Context());
        foreach (var action in s_queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Android would stop the app here; the stand-in prints it and goes on.
                Console.WriteLine($"[android] unhandled exception on the main thread: {e}");
            }
        }
    }

    private sealed class Context : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => UiThread.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }

    internal sealed class Dispatcher : IDispatcher, IDispatcherProvider
    {
        public static readonly Dispatcher Instance = new();

        public bool IsDispatchRequired => !IsCurrent;

        /// <summary>
        /// Every thread gets the main-thread dispatcher here; MAUI on Android gives null for a
        /// thread without a looper.
        /// </summary>
        public IDispatcher? GetForCurrentThread() => this;

        public bool Dispatch(Action action)
        {
            Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Post(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new Timer();
    }

    private sealed class Timer : IDispatcherTimer
    {
        private System.Threading.Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => Post(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
