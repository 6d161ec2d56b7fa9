using Eltador.Cad.Materials;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Materials
{
    public class RhinoMaterialParser
    {
        private readonly EltadorRenderMaterialParser _renderMaterialParser;
        private readonly NativeMaterialParser _nativeMaterialParser;

        public RhinoMaterialParser(
            EltadorRenderMaterialParser renderMaterialParser,
            NativeMaterialParser nativeMaterialParser)
        {
            _renderMaterialParser = renderMaterialParser;
            _nativeMaterialParser = nativeMaterialParser;
        }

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
