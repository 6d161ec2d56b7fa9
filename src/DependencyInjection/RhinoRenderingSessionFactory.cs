/*
 * Creates a rendering session for a synchronized live viewport by resolving RhinoRenderingSession
 * from the Unity container, with the viewport and cancellation token supplied as overrides.
 */
using System.Threading;
using Eltador.Cad.RenderingSync;
using Eltador.Rhino.Plugin.Rendering;
using Eltador.Rhino.Plugin.RenderingSync;
using Unity;
using Unity.Resolution;

namespace Eltador.Rhino.Plugin.Rendering;

public class RhinoRenderingSessionFactory
{
    private readonly IUnityContainer _container;

    public RhinoRenderingSessionFactory(IUnityContainer container)
    {
        _container = container;
    }

    public RhinoRenderingSession CreateRenderingSession(ISynchronizedLiveViewport liveViewport, CancellationToken cancellationToken)
    {
        // Any CancellationToken dependency in the resolved graph receives the caller's token, so
        // objects built here that take one share it.
        return _container.Resolve<RhinoRenderingSession>(
            new DependencyOverride<ISynchronizedLiveViewport>(liveViewport),
            new DependencyOverride<CancellationToken>(cancellationToken));
    }
}
