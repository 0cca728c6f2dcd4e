// Stand-in for Microsoft.UI.Dispatching (Windows App SDK), which exists only on Windows: a real
// queue served by one thread, timers that tick on that thread, and a synchronization context so
// that awaits inside queued work resume there, as they do on the WinUI UI thread.
using System.Collections.Concurrent;
using Windows.Foundation;

namespace Microsoft.UI.Dispatching;

public delegate void DispatcherQueueHandler();

public sealed class DispatcherQueueController
{
    private DispatcherQueueController(DispatcherQueue queue) => DispatcherQueue = queue;

    public DispatcherQueue DispatcherQueue { get; }

    public static DispatcherQueueController CreateOnDedicatedThread() => new(new DispatcherQueue());
}

public sealed class DispatcherQueue
{
    [ThreadStatic] private static DispatcherQueue? _current;

    private readonly BlockingCollection<Action> _work = new();

    internal DispatcherQueue()
    {
        var thread = new Thread(Run) { IsBackground = true, Name = "DispatcherQueue" };
        thread.Start();
    }

    /// <summary>Null on a thread that serves no queue, as on Windows.</summary>
    public static DispatcherQueue? GetForCurrentThread() => _current;

    public bool TryEnqueue(DispatcherQueueHandler callback)
    {
        _work.Add(() => callback());
        return true;
    }

    public DispatcherQueueTimer CreateTimer() => new(this);

    internal void Post(Action action) => _work.Add(action);

    private void Run()
    {
        _current = this;
        SynchronizationContext.SetSynchronizationContext(new QueueContext(this));
        foreach (var action in _work.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // WinUI's App marks unhandled UI-thread exceptions handled; the queue goes on too.
                Console.Error.WriteLine($"Unhandled exception on the dispatcher thread: {ex}");
            }
        }
    }

    private sealed class QueueContext(DispatcherQueue queue) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => queue.Post(() => d(state));
    }
}

public sealed class DispatcherQueueTimer
{
    private readonly DispatcherQueue _queue;
    private readonly object _gate = new();
    private Timer? _timer;
    // Each Start begins a new generation; ticks already queued by an older one are dropped.
    private int _generation;

    internal DispatcherQueueTimer(DispatcherQueue queue) => _queue = queue;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;

    public event TypedEventHandler<DispatcherQueueTimer, object>? Tick;

    public void Start()
    {
        lock (_gate)
        {
            StopLocked();
            int generation = ++_generation;
            var period = IsRepeating ? Interval : Timeout.InfiniteTimeSpan;
            _timer = new Timer(_ => _queue.Post(() => OnTick(generation)), null, Interval, period);
        }
    }

    public void Stop()
    {
        lock (_gate) StopLocked();
    }

    private void StopLocked()
    {
        _generation++;
        _timer?.Dispose();
        _timer = null;
    }

    private void OnTick(int generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return;
            if (!IsRepeating) StopLocked();
        }
        Tick?.Invoke(this, new object());
    }
}
