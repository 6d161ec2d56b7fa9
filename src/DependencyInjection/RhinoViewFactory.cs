/*
 * Creates a named RhinoView for a document by resolving it from the Unity container.
 */
using Eltador.Cad.Annotations;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Views;
using Unity;
using Unity.Resolution;

namespace Eltador.Rhino.Plugin.DependencyInjection.Legacy;

public class RhinoViewFactory : IRhinoViewFactory
{
    private readonly IUnityContainer _container;

    public RhinoViewFactory(IUnityContainer container)
    {
        _container = container;
    }

    public RhinoView CreateView([NotNull] RhinoDocument document, [NotNull] string name)
    {
        // The string override is matched by type, so every string dependency resolved while
        // building the view receives the name.
        return _container.Resolve<RhinoView>(
            new DependencyOverride<RhinoDocument>(document),
            new DependencyOverride<string>(name));
    }
}
