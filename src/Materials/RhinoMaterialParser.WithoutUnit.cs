/*
 * Converts a Rhino render material to a CAD material with one of two parsers. An
 * EltadorRenderMaterial is parsed directly. Any other material is parsed from its simulated
 * material, together with the render material's name.
 */
using Eltador.Cad.Materials;
using Rhino.Render;
using Eltador.Rhino.Plugin.FileSystem;

namespace Eltador.Rhino.Plugin.Materials
{
    public partial class RhinoMaterialParser
    {
        public Material ParseMaterial(RenderMaterial renderMaterial, IFileFinderSession fileFinderSession)
        {
            if (renderMaterial is EltadorRenderMaterial eltadorRenderMaterial)
            {
                return this._renderMaterialParser.ParseToCadMaterial(eltadorRenderMaterial, fileFinderSession);
            }

            global::Rhino.DocObjects.Material simulatedMaterial = renderMaterial.GetSimulatedMaterial();

            string name = renderMaterial.Name;
            return this._nativeMaterialParser.ParseToCadMaterial(simulatedMaterial, name, fileFinderSession);
        }
    }
}
