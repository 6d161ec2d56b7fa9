// Stand-in for the product's event queue contract (Eltador.Threading.ISynchronizedEventQueue): raises events in order, off the caller's thread.
namespace Eltador.Threading;

public interface ISynchronizedEventQueue
{
    /// <summary>Queues raising the event to the handler's current subscribers; a null handler queues nothing.</summary>
    void Invoke<TArgs>(EventHandler<TArgs>? handler, object sender, TArgs args);

    /// <summary>Completes when every event queued before the call has been delivered.</summary>
    Task FlushAsync();

    /// <summary>Stops accepting events; those already queued are still delivered.</summary>
    void CompleteAdding();
}
