/*
 * Creates the section plane cache of one Rhino document.
 */
using Eltador.Rhino.Plugin.RenderingSync;

namespace Eltador.Rhino.Plugin.DependencyInjection
{
    public interface ISectionPlaneCacheFactory
    {
        SectionPlaneCache Create(global::Rhino.RhinoDoc rhinoDoc);
    }
}
