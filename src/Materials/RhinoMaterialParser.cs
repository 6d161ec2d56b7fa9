/*
 * Converts any render material to a CAD material. The plugin's own materials go to their dedicated
 * parser, and every other type goes through Rhino's simulated material to the native parser.
 */
using Eltador.Rhino.Plugin.FileSystem;
using Rhino;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Materials;

public partial class RhinoMaterialParser
{
    private readonly EltadorRenderMaterialParser _renderMaterialParser;
    private readonly NativeMaterialParser _nativeMaterialParser;

    public RhinoMaterialParser(EltadorRenderMaterialParser renderMaterialParser, NativeMaterialParser nativeMaterialParser)
    {
        _renderMaterialParser = renderMaterialParser;
        _nativeMaterialParser = nativeMaterialParser;
    }

    public Cad.Materials.Material ParseMaterial(RenderMaterial renderMaterial, IFileFinderSession fileFinderSession, UnitSystem projectUnit)
    {
        if (renderMaterial is EltadorRenderMaterial eltadorRenderMaterial)
        {
            // This path does not use projectUnit; only the native path below receives it.
            return _renderMaterialParser.ParseToCadMaterial(eltadorRenderMaterial, fileFinderSession);
        }

        var simulatedMaterial = renderMaterial.GetSimulatedMaterial();
        var renderMaterialName = renderMaterial.Name;

        return _nativeMaterialParser.ParseToCadMaterial(simulatedMaterial, renderMaterialName, fileFinderSession, projectUnit);
    }
}
