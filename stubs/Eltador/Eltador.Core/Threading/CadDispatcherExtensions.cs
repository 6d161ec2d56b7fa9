// Stand-in for the product's dispatch-and-flush helpers (Eltador.Threading): run work on the dispatcher, then deliver the events it raised.
namespace Eltador.Threading;

public static class CadDispatcherExtensions
{
    public static Task InvokeAndFlushAsync(this ICadDispatcher dispatcher, ISynchronizedEventQueue eventQueue, Action action)
        => FlushAfterAsync(dispatcher.InvokeAsync(action), eventQueue);

    public static Task InvokeAndFlushAsync(this ICadDispatcher dispatcher, ISynchronizedEventQueue eventQueue, Action action,
        DispatchSource source)
        => FlushAfterAsync(dispatcher.InvokeAsync(action, source), eventQueue);

    public static Task<T> InvokeAndFlushAsync<T>(this ICadDispatcher dispatcher, ISynchronizedEventQueue eventQueue, Func<T> func)
        => FlushAfterAsync(dispatcher.InvokeAsync(func), eventQueue);

    public static Task<T> InvokeAndFlushAsync<T>(this ICadDispatcher dispatcher, ISynchronizedEventQueue eventQueue, Func<T> func,
        DispatchSource source)
        => FlushAfterAsync(dispatcher.InvokeAsync(func, source), eventQueue);

    /// <summary>
    /// Completes with the work's outcome once the events queued while the work ran have been delivered; they are
    /// delivered even when the work failed.
    /// </summary>
    private static async Task FlushAfterAsync(Task work, ISynchronizedEventQueue eventQueue)
    {
        try
        {
            await work;
        }
        finally
        {
            await eventQueue.FlushAsync();
        }
    }

    private static async Task<T> FlushAfterAsync<T>(Task<T> work, ISynchronizedEventQueue eventQueue)
    {
        try
        {
            return await work;
        }
        finally
        {
            await eventQueue.FlushAsync();
        }
    }
}
