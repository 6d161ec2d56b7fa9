// Stand-in for the product's CAD dispatcher base (Eltador.Threading.CadDispatcher): stages work in a queue and runs it on the UI thread.
using Microsoft.Extensions.Logging;

namespace Eltador.Threading;

public class CadDispatcher : ICadDispatcher
{
    /// <summary>The source of work dispatched without naming one.</summary>
    private const DispatchSource DefaultSource = DispatchSource.ExternalApi;

    private readonly IOperatingSystemDispatcher _osDispatcher;
    private readonly DispatchMode _mode;
    private readonly DispatchQueue _queue;
    private readonly ILogger _logger;

    /// <summary>The thread that runs dispatched work; until the first run, the thread that built the dispatcher.</summary>
    private int _dispatchThreadId = Environment.CurrentManagedThreadId;
    private bool _isRunning;

    public CadDispatcher(IOperatingSystemDispatcher osDispatcher, DispatchMode mode, DispatchQueue queue, ILogger logger)
    {
        _osDispatcher = osDispatcher;
        _mode = mode;
        _queue = queue;
        _logger = logger;
    }

    public Task InvokeAsync(Action action) => InvokeAsync(action, DefaultSource);

    public Task InvokeAsync(Action action, DispatchSource source) => InvokeAsync(() =>
    {
        action();
        return true;
    }, source);

    public Task<T> InvokeAsync<T>(Func<T> func) => InvokeAsync(func, DefaultSource);

    public Task<T> InvokeAsync<T>(Func<T> func, DispatchSource source)
    {
        var guardedAction = new GuardedAction<T>(func, source);
        // On the UI thread the work runs at once: that thread may be blocked waiting for it (e.g. at shutdown).
        if (CheckAccess())
            guardedAction.Invoke();
        else
            Stage(guardedAction);
        return guardedAction.Task;
    }

    public bool CheckAccess() => Environment.CurrentManagedThreadId == Volatile.Read(ref _dispatchThreadId);

    /// <summary>Puts work in the queue; in automatic mode it is dispatched at once.</summary>
    protected virtual void Stage(IGuardedAction guardedAction)
    {
        _queue.Enqueue(guardedAction);
        if (_mode == DispatchMode.Automatic)
            Dispatch();
    }

    /// <summary>
    /// Runs the queued work, on the UI thread through the operating system dispatcher. With nothing queued it asks the
    /// UI thread for nothing, so that dispatching on every idle does not keep the host busy.
    /// </summary>
    public virtual void Dispatch()
    {
        if (_queue.IsEmpty)
            return;
        _osDispatcher.Invoke(RunQueuedWork);
    }

    private void RunQueuedWork()
    {
        Volatile.Write(ref _dispatchThreadId, Environment.CurrentManagedThreadId);

        // Work that dispatches again while it runs is picked up by the loop that is already running.
        if (_isRunning)
            return;

        _isRunning = true;
        try
        {
            while (_queue.TryDequeue(out var guardedAction))
            {
                guardedAction.Invoke();
            }
        }
        catch (Exception e)
        {
            _logger.LogException(e, "Running dispatched work failed.");
        }
        finally
        {
            _isRunning = false;
        }
    }
}
