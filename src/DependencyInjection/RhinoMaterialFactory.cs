/*
 * Creates a RhinoMaterial for one document and render material by resolving it from the Unity
 * container with both values overridden.
 */
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Materials;
using Unity;
using Unity.Resolution;

namespace Eltador.Rhino.Plugin.DependencyInjection.Legacy;

public class RhinoMaterialFactory : IRhinoMaterialFactory
{
    private readonly IUnityContainer _container;

    public RhinoMaterialFactory(IUnityContainer container)
    {
        _container = container;
    }

    public RhinoMaterial CreateCadMaterial(
        RhinoDocument document,
        EltadorRenderMaterial eltadorRenderMaterial)
    {
        // Each override fills every dependency of its type in the resolved graph, including nested
        // ones, not just RhinoMaterial's own constructor.
        return _container.Resolve<RhinoMaterial>(
            new DependencyOverride<RhinoDocument>(document),
            new DependencyOverride<EltadorRenderMaterial>(eltadorRenderMaterial));
    }
}
