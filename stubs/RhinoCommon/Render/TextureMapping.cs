// Stand-in for RhinoCommon's texture mapping (Rhino.Render.TextureMapping): identified by its id.
namespace Rhino.Render;

public class TextureMapping
{
	public Guid Id { get; } = Guid.NewGuid();
}
