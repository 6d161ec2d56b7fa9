// Stand-in for the product's awaitable event arguments (Eltador.AsyncEventArgs): handlers may attach work that the raiser awaits.
namespace Eltador;

public class AsyncEventArgs : EventArgs
{
    private readonly object _lock = new();
    private readonly List<Task> _deferredTasks = new();

    /// <summary>
    /// Lets a handler attach work to the event; <see cref="EventHandlerExtensions.InvokeAsync{T}"/> completes only
    /// after every attached task has completed.
    /// </summary>
    public void Defer(Task task)
    {
        lock (_lock)
        {
            _deferredTasks.Add(task);
        }
    }

    internal async Task WhenDeferredCompleteAsync()
    {
        int awaited = 0;
        while (true)
        {
            Task[] pending;
            lock (_lock)
            {
                if (awaited == _deferredTasks.Count)
                    return;
                pending = _deferredTasks.Skip(awaited).ToArray();
                awaited = _deferredTasks.Count;
            }

            // Awaiting all of them first, so that a failure in one does not leave the others running unobserved.
            await Task.WhenAll(pending);
        }
    }
}
