/*
 * Creates the CAD material wrapper for one Eltador render material of a document.
 */
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Materials;

namespace Eltador.Rhino.Plugin.DependencyInjection
{
    public interface IRhinoMaterialFactory
    {
        RhinoMaterial CreateCadMaterial(RhinoDocument document, EltadorRenderMaterial eltadorRenderMaterial);
    }
}
