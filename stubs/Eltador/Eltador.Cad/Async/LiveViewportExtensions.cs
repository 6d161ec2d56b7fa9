// Stand-in for the product's live viewport helper in Eltador.Async: passes the live-updates flag to a renderer viewport through
// the event queue, in order with the other queued calls.
using Eltador.Cad.RenderingSync;
using Eltador.Threading;

namespace Eltador.Async;

public static class LiveViewportExtensions
{
    public static void SetAreLiveUpdatesRequested(this ILiveViewport viewport, ISynchronizedEventQueue queue, bool areLiveUpdatesRequested)
    {
        queue.Invoke<bool>((_, requested) => viewport.SetAreLiveUpdatesRequested(requested), viewport, areLiveUpdatesRequested);
    }
}
