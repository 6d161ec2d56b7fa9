// Stand-in for the product's debounced action (Eltador.Threading.DeferredAction): runs an action once after a delay, on a timer thread.
using System.Diagnostics;

namespace Eltador.Threading;

public class DeferredAction
{
    private readonly Action _action;
    private readonly Timer _timer;

    public DeferredAction(Action action)
    {
        _action = action;
        _timer = new Timer(_ => Run(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Runs the action once after the delay; scheduling again before then starts the delay anew.</summary>
    public void Schedule(TimeSpan delay)
    {
        _timer.Change(delay, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Drops a scheduled run that has not started yet.</summary>
    public void Cancel()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void Run()
    {
        try
        {
            _action();
        }
        catch (Exception e)
        {
            // A timer thread has nobody to report to; an exception escaping here would end the process.
            Trace.TraceError($"Deferred action failed: {e}");
        }
    }
}
