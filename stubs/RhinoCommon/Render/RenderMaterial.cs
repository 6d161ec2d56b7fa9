// Stand-in for RhinoCommon's render material (Rhino.Render.RenderMaterial): a render content that simulates itself as a
// legacy Rhino.DocObjects.Material through the virtual SimulateMaterial.
using Rhino.DocObjects;

namespace Rhino.Render;

public abstract class RenderMaterial : RenderContent
{
	public enum StandardChildSlots
	{
		Diffuse,
		Transparency,
		Bump,
		PbrBaseColor,
		PbrBump,
		PbrOpacity,
		PbrRefraction,
		PbrAlpha,
		PbrRoughness,
	}

	/// <summary>A basic (legacy) render material that holds the values and textures of the material.</summary>
	public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc) => new BasicMaterial(material);

	public bool SmellsLikeMetal { get; set; }

	/// <summary>A new legacy material filled by SimulateMaterial and linked back to this render material.</summary>
	public Material ToMaterial(RenderTexture.TextureGeneration tg)
	{
		var material = new Material();
		SimulateMaterial(ref material, tg);
		material.LinkRenderMaterial(this);
		return material;
	}

	public virtual void SimulateMaterial(ref Material simulatedMaterial, RenderTexture.TextureGeneration tg)
	{
		simulatedMaterial.Name = Name;
	}

	public string TextureChildSlotName(StandardChildSlots slot) => ChildSlotName(slot);

	private protected virtual string ChildSlotName(StandardChildSlots slot) => slot switch
	{
		StandardChildSlots.Diffuse => "bitmap-texture",
		StandardChildSlots.Transparency => "transparency-texture",
		StandardChildSlots.Bump => "bump-texture",
		StandardChildSlots.PbrBaseColor => "pbr-base-color",
		StandardChildSlots.PbrBump => "pbr-bump",
		StandardChildSlots.PbrOpacity => "pbr-opacity",
		StandardChildSlots.PbrRefraction => "pbr-opacity-ior",
		StandardChildSlots.PbrAlpha => "pbr-alpha",
		_ => "pbr-roughness",
	};

	/// <summary>The simulated texture of the texture in the slot, when the slot is filled and holds a bitmap.</summary>
	private protected Texture SimulatedTexture(string slotName) =>
		FindChild(slotName) is RenderTexture texture
			? texture.ToSimulatedTexture(ChildSlotOn(slotName), ChildSlotAmount(slotName) / 100.0)
			: null;
}
