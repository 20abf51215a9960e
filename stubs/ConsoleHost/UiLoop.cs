// Part of the stand-in for the Windows platform: the app's UI thread. One thread runs every posted
// callback in order under its own synchronization context; MAUI's dispatcher, MainThread and the
// app's dispatcher timers all post to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Mivatix.DESC.Client.ConsoleHost;

internal sealed class UiLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private Thread? _thread;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    /// <summary>Runs the loop on the calling thread; starts with <paramref name="first"/>.</summary>
    public void Run(Action first)
    {
        _thread = Thread.CurrentThread;
        SetSynchronizationContext(this);
        Post(_ => first(), null);
        foreach (Action action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[host] UI thread: {ex}");
            }
        }
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        _queue.Add(() => d(state));
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (!IsDispatchRequired)
        {
            d(state);
            return;
        }

        using var done = new ManualResetEventSlim();
        Post(_ => { try { d(state); } finally { done.Set(); } }, null);
        done.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;

    public bool Dispatch(Action action)
    {
        Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>One UI thread serves the whole app, whichever thread asks.</summary>
    public IDispatcher? GetForCurrentThread() => this;

    private sealed class Timer(UiLoop loop) : IDispatcherTimer
    {
        private System.Threading.Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = IsRepeating ? Interval : Timeout.InfiniteTimeSpan;
            _timer = new System.Threading.Timer(_ => loop.Dispatch(OnTick), null, Interval, period);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (_timer is null)
                return;
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
