// Stand-in for the product's event raising helpers (Eltador): awaitable raising of AsyncEventArgs events and raising that logs failures.
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;

namespace Eltador;

public static class EventHandlerExtensions
{
    /// <summary>
    /// Calls every subscriber (none when the handler is null) and completes after all of them and all work they
    /// attached through <see cref="AsyncEventArgs.Defer"/>. A subscriber's exception faults the task, after the
    /// other subscribers have run.
    /// </summary>
    public static async Task InvokeAsync<T>(this EventHandler<T>? handler, object sender, T args)
        where T : AsyncEventArgs
    {
        var exceptions = new List<Exception>();
        if (handler is not null)
        {
            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, args);
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                }
            }
        }

        await args.WhenDeferredCompleteAsync();

        if (exceptions.Count == 1)
            ExceptionDispatchInfo.Capture(exceptions[0]).Throw();
        if (exceptions.Count > 1)
            throw new AggregateException(exceptions);
    }

    /// <summary>
    /// Calls every subscriber synchronously; a subscriber's exception is logged and does not stop the others.
    /// </summary>
    public static void InvokeAndCatch<T>(this EventHandler<T>? handler, object sender, T args, ILogger logger)
    {
        if (handler is null)
            return;

        foreach (EventHandler<T> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(sender, args);
            }
            catch (Exception e)
            {
                logger.LogException(e, $"An event handler for {typeof(T).Name} failed.");
            }
        }
    }
}
