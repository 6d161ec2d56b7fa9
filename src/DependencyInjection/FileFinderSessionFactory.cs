/*
 * Builds a file finder session for one Rhino document by resolving FileFinderSession from the
 * Unity container.
 */
using Eltador.Rhino.Plugin.Materials;
using Rhino;
using Unity;
using Unity.Resolution;
using IFileFinderSession = Eltador.Rhino.Plugin.FileSystem.IFileFinderSession;

namespace Eltador.Rhino.Plugin.DependencyInjection.Legacy;

public class FileFinderSessionFactory : IFileFinderSessionFactory
{
    private readonly IUnityContainer _container;

    public FileFinderSessionFactory(IUnityContainer container)
    {
        _container = container;
    }

    public IFileFinderSession CreateSession(RhinoDoc doc)
    {
        // The override makes the given doc fill any RhinoDoc dependency in the built graph, while
        // all others come from the container.
        return _container.Resolve<FileFinderSession>(
            new DependencyOverride<RhinoDoc>(doc));
    }
}
