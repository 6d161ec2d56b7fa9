/*
 * Creates a file finder session that resolves texture files for one Rhino document.
 */
using Eltador.Rhino.Plugin.FileSystem;

namespace Eltador.Rhino.Plugin.DependencyInjection
{
    public interface IFileFinderSessionFactory
    {
        IFileFinderSession CreateSession(global::Rhino.RhinoDoc doc);
    }
}
