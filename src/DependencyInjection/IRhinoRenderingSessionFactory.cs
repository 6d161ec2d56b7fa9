/*
 * Creates a rendering session bound to one live viewport.
 */
using Eltador.Cad.RenderingSync;
using Eltador.Rhino.Plugin.RenderingSync;

namespace Eltador.Rhino.Plugin.DependencyInjection
{
    public interface IRhinoRenderingSessionFactory
    {
        IRhinoRenderingSession CreateRenderingSession(ISynchronizedLiveViewport liveViewport);
    }
}
