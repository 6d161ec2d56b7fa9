/*
 * Holds the two material parsers and the file finder session factory together, reachable through a
 * static Instance so image code can use them without the service container.
 */
using Eltador.Rhino.Plugin.Materials;

namespace Eltador.Rhino.Plugin.DependencyInjection.Legacy;

public class RenderMaterialDependencies
{
    /// <summary>
    /// Needs to outlive the main service container because image base instances reference it.
    /// </summary>
    public static RenderMaterialDependencies Instance { get; set; } = null!;

    public IFileFinderSessionFactory FileFinderSessionFactory { get; }

    public NativeMaterialParser NativeMaterialParser { get; }

    public EltadorRenderMaterialParser EltadorRenderMaterialParser { get; }

    public RenderMaterialDependencies(
        IFileFinderSessionFactory fileFinderSessionFactory,
        NativeMaterialParser nativeMaterialParser,
        EltadorRenderMaterialParser eltadorRenderMaterialParser)
    {
        FileFinderSessionFactory = fileFinderSessionFactory;
        EltadorRenderMaterialParser = eltadorRenderMaterialParser;
        NativeMaterialParser = nativeMaterialParser;
    }
}
