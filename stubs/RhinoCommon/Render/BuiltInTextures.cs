// Stand-ins for Rhino's built-in render textures: the bitmap texture, the mask texture (one channel of its source
// texture) and the multiply texture (its first factor tinted by a colour).
using System.Drawing;

namespace Rhino.Render;

internal sealed class BitmapRenderTexture : RenderTexture
{
	public BitmapRenderTexture()
	{
		Fields.Add("filename", "");
		Fields.Add("rdk-texture-adjust-invert", false);
		Fields.Add("rdk-texture-adjust-multiplier", 1.0);
	}

	public override Guid TypeId => ContentUuids.BitmapTextureType;

	public override string TypeName => "Bitmap Texture";

	private protected override string BitmapFileName => Fields.TryGetValue("filename", out string fileName) ? fileName : null;
}

internal sealed class MaskRenderTexture : RenderTexture
{
	public MaskRenderTexture()
	{
		Fields.Add("mask-type", "luminance");
	}

	public override Guid TypeId => ContentUuids.MaskTextureType;

	public override string TypeName => "Mask Texture";

	private protected override RenderTexture ImageSource => FindChild("source-texture") as RenderTexture;
}

internal sealed class MultiplyRenderTexture : RenderTexture
{
	public MultiplyRenderTexture()
	{
		Fields.Add("color-two", Color.White);
	}

	public override Guid TypeId => ContentUuids.MultiplyTextureType;

	public override string TypeName => "Multiply Texture";

	private protected override RenderTexture ImageSource => FindChild("color-one") as RenderTexture;
}
