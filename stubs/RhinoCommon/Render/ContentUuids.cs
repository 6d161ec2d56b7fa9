// Stand-in for RhinoCommon's built-in content type ids (Rhino.Render.ContentUuids) and the factory that makes a
// built-in or registered content from its type id (Rhino.Render.RenderContentType). The ids are the stand-in's own.
namespace Rhino.Render;

public static class ContentUuids
{
	public static Guid PhysicallyBasedMaterialType { get; } = new("edec18e3-a7ed-4f04-ab2d-5d8615bbb190");
	public static Guid BitmapTextureType { get; } = new("32722d5c-ae6b-427e-b705-7f3cbff1b2a9");
	public static Guid MaskTextureType { get; } = new("0b41e03b-47c6-4a35-9906-b903a955dbd5");
	public static Guid DoubleSidedMaterialType { get; } = new("1ef91bf5-61b9-4bb9-bc1a-9153a54731a8");

	/// <summary>Rhino's multiply texture; the plug-in names it by this id.</summary>
	internal static Guid MultiplyTextureType { get; } = new("95bf2b4a-c79b-48e8-97d0-2584f2e8e52b");

	/// <summary>The basic (legacy) material that stands for a Rhino.DocObjects.Material.</summary>
	internal static Guid BasicMaterialType { get; } = new("8dab1a88-164a-4adc-909d-0b45b5c58ba1");
}

public class RenderContentType
{
	/// <summary>A new, free-standing content of a built-in or registered type; null for an unknown id.</summary>
	public static RenderContent NewContentFromTypeId(Guid typeId)
	{
		if (typeId == ContentUuids.PhysicallyBasedMaterialType)
			return new PhysicallyBasedRenderMaterial();
		if (typeId == ContentUuids.DoubleSidedMaterialType)
			return new DoubleSidedRenderMaterial();
		if (typeId == ContentUuids.BitmapTextureType)
			return new BitmapRenderTexture();
		if (typeId == ContentUuids.MaskTextureType)
			return new MaskRenderTexture();
		if (typeId == ContentUuids.MultiplyTextureType)
			return new MultiplyRenderTexture();
		var registered = RenderContent.RegisteredTypes.FirstOrDefault(t => t.GUID == typeId);
		return registered == null ? null : (RenderContent)Activator.CreateInstance(registered);
	}
}
