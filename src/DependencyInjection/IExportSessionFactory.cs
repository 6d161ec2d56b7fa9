/*
 * Creates an export session that observes one document.
 */
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.RenderingSync;

namespace Eltador.Rhino.Plugin.DependencyInjection
{
    public interface IExportSessionFactory
    {
        IExportSession Create(RhinoDocument observedDocument);
    }
}
