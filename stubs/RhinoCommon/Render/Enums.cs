// Stand-in for RhinoCommon's render enums (Rhino.Render.TextureProjectionMode, CrcRenderHashFlags).
namespace Rhino.Render;

public enum TextureProjectionMode
{
	MappingChannel = 0,
	Wcs = 1,
	WcsBox = 2,
}

[Flags]
public enum CrcRenderHashFlags : ulong
{
	Normal = 0,
}
