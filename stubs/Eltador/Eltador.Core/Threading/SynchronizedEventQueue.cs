// Stand-in for the product's event queue (Eltador.Threading.SynchronizedEventQueue): delivers queued events one after another on the thread pool.
using Microsoft.Extensions.Logging;

namespace Eltador.Threading;

public class SynchronizedEventQueue : ISynchronizedEventQueue
{
    private readonly ILogger _logger;
    private readonly object _lock = new();
    private Task _tail = Task.CompletedTask;
    private bool _isAddingCompleted;

    public SynchronizedEventQueue(ILogger logger)
    {
        _logger = logger;
    }

    public void Invoke<TArgs>(EventHandler<TArgs>? handler, object sender, TArgs args)
    {
        if (handler is null)
            return;

        lock (_lock)
        {
            if (_isAddingCompleted)
            {
                _logger.LogDebug($"Event {typeof(TArgs).Name} dropped: the event queue no longer accepts events.");
                return;
            }

            // Each delivery starts after the previous one, so subscribers see the events in the order they were raised.
            _tail = _tail.ContinueWith(_ => Deliver(handler, sender, args), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    public Task FlushAsync()
    {
        lock (_lock)
        {
            return _tail.ContinueWith(static _ => { }, CancellationToken.None,
                TaskContinuationOptions.RunContinuationsAsynchronously, TaskScheduler.Default);
        }
    }

    public void CompleteAdding()
    {
        lock (_lock)
        {
            _isAddingCompleted = true;
        }
    }

    private void Deliver<TArgs>(EventHandler<TArgs> handler, object sender, TArgs args)
    {
        foreach (EventHandler<TArgs> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(sender, args);
            }
            catch (Exception e)
            {
                _logger.LogException(e, $"A handler of event {typeof(TArgs).Name} failed.");
            }
        }
    }
}
