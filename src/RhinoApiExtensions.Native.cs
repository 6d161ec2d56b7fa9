using Rhino.Render;
using Material = Rhino.DocObjects.Material;

namespace Eltador.Rhino.Plugin;

public static partial class RhinoApiExtensions
{
	// These methods are extensions of third-party classes and should, therefore, not have the "Rhino" prefix.
	// But they are consumed in shared code that needs distinct methods for each host.
	public static Material GetSimulatedMaterial(this RenderMaterial renderMaterial)
		=> renderMaterial.ToMaterial(RenderTexture.TextureGeneration.Skip);
}
