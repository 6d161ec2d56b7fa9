// Stand-ins for Rhino's built-in render materials: the physically based material, the double-sided material and the
// basic material that stands for a legacy Rhino.DocObjects.Material. Each simulates itself from its own fields and children.
using System.Drawing;
using Rhino.DocObjects;

namespace Rhino.Render;

internal sealed class PhysicallyBasedRenderMaterial : RenderMaterial
{
	public PhysicallyBasedRenderMaterial()
	{
		Fields.Add("pbr-base-color", Color.FromArgb(255, 204, 204, 204));
		Fields.Add("pbr-metallic", 0.0);
		Fields.Add("pbr-specular", 0.5);
		Fields.Add("pbr-roughness", 0.5);
		Fields.Add("pbr-opacity", 1.0);
		Fields.Add("pbr-opacity-ior", 1.5);
		Fields.Add("pbr-emission", Color.Black);
		Fields.Add("emission-multiplier", 1.0);
	}

	public override Guid TypeId => ContentUuids.PhysicallyBasedMaterialType;

	public override string TypeName => "Physically Based";

	private protected override string ChildSlotName(StandardChildSlots slot) => slot switch
	{
		StandardChildSlots.Diffuse => "pbr-base-color",
		StandardChildSlots.Transparency => "pbr-opacity",
		StandardChildSlots.Bump => "pbr-bump",
		_ => base.ChildSlotName(slot),
	};

	/// <summary>
	/// A physically based legacy material: base colour, metallic, roughness and specular, the opacity as transparency,
	/// the emission scaled by its multiplier, and the bitmap textures of the base colour, bump, alpha or opacity, and
	/// roughness slots.
	/// </summary>
	public override void SimulateMaterial(ref Material simulatedMaterial, RenderTexture.TextureGeneration tg)
	{
		base.SimulateMaterial(ref simulatedMaterial, tg);

		Fields.TryGetValue("pbr-base-color", out Color baseColor);
		Fields.TryGetValue("pbr-emission", out Color emission);
		Fields.TryGetValue("emission-multiplier", out double emissionMultiplier);
		Fields.TryGetValue("pbr-opacity", out double opacity);
		Fields.TryGetValue("pbr-opacity-ior", out double ior);
		Fields.TryGetValue("pbr-metallic", out double metallic);
		Fields.TryGetValue("pbr-roughness", out double roughness);
		Fields.TryGetValue("pbr-specular", out double specular);

		simulatedMaterial.IsPhysicallyBased = true;
		simulatedMaterial.PhysicallyBased.BaseColor = baseColor;
		simulatedMaterial.PhysicallyBased.Metallic = metallic;
		simulatedMaterial.PhysicallyBased.Roughness = roughness;
		simulatedMaterial.PhysicallyBased.Specular = specular;
		simulatedMaterial.DiffuseColor = baseColor;
		simulatedMaterial.TransparentColor = baseColor;
		simulatedMaterial.Transparency = 1.0 - opacity;
		simulatedMaterial.IndexOfRefraction = ior;
		simulatedMaterial.EmissionColor = Scale(emission, emissionMultiplier);

		SetTexture(simulatedMaterial, TextureType.Bitmap, TextureChildSlotName(StandardChildSlots.Diffuse));
		SetTexture(simulatedMaterial, TextureType.Bump, TextureChildSlotName(StandardChildSlots.Bump));
		SetTexture(simulatedMaterial, TextureType.PBR_Roughness, TextureChildSlotName(StandardChildSlots.PbrRoughness));
		var alpha = TextureChildSlotName(StandardChildSlots.PbrAlpha);
		simulatedMaterial.AlphaTransparency = FindChild(alpha) != null && ChildSlotOn(alpha);
		SetTexture(simulatedMaterial, TextureType.Transparency,
			simulatedMaterial.AlphaTransparency ? alpha : TextureChildSlotName(StandardChildSlots.Transparency));
	}

	private void SetTexture(Material material, TextureType type, string slotName)
	{
		if (SimulatedTexture(slotName) is { } texture)
			material.SetTexture(texture, type);
	}

	private static Color Scale(Color color, double factor)
	{
		int Channel(int value) => (int)Math.Round(Math.Max(0, Math.Min(255, value * factor)));
		return Color.FromArgb(color.A, Channel(color.R), Channel(color.G), Channel(color.B));
	}
}

internal sealed class DoubleSidedRenderMaterial : RenderMaterial
{
	public override Guid TypeId => ContentUuids.DoubleSidedMaterialType;

	public override string TypeName => "Double-Sided";

	/// <summary>Simulates as its front material.</summary>
	public override void SimulateMaterial(ref Material simulatedMaterial, RenderTexture.TextureGeneration tg)
	{
		if (FindChild("front") is RenderMaterial front)
			front.SimulateMaterial(ref simulatedMaterial, tg);
		else
			base.SimulateMaterial(ref simulatedMaterial, tg);
	}
}

/// <summary>Holds the values and the textures of a legacy material and gives them back when simulated.</summary>
internal sealed class BasicMaterial : RenderMaterial
{
	private readonly List<Texture> _textures;

	public BasicMaterial(Material material)
	{
		Name = material.Name;
		Fields.Add("diffuse", material.DiffuseColor);
		Fields.Add("reflectivity-color", material.ReflectionColor);
		Fields.Add("transparency-color", material.TransparentColor);
		Fields.Add("emission", material.EmissionColor);
		Fields.Add("transparency", material.Transparency);
		Fields.Add("shine", material.Shine);
		Fields.Add("reflectivity", material.Reflectivity);
		Fields.Add("ior", material.IndexOfRefraction);
		Fields.Add("alpha-transparency", material.AlphaTransparency);
		Fields.Add("physically-based", material.IsPhysicallyBased);
		Fields.Add("pbr-metallic", material.PhysicallyBased.Metallic);
		Fields.Add("pbr-roughness", material.PhysicallyBased.Roughness);
		Fields.Add("pbr-specular", material.PhysicallyBased.Specular);
		_textures = material.Textures.ToList();
	}

	public override Guid TypeId => ContentUuids.BasicMaterialType;

	public override string TypeName => "Custom";

	private protected override string HashedState =>
		string.Join("|", _textures.Select(t => $"{t.TextureType}:{t.FileName}:{t.Enabled}"));

	public override void SimulateMaterial(ref Material simulatedMaterial, RenderTexture.TextureGeneration tg)
	{
		base.SimulateMaterial(ref simulatedMaterial, tg);
		simulatedMaterial.DiffuseColor = ColorField("diffuse");
		simulatedMaterial.ReflectionColor = ColorField("reflectivity-color");
		simulatedMaterial.TransparentColor = ColorField("transparency-color");
		simulatedMaterial.EmissionColor = ColorField("emission");
		simulatedMaterial.Transparency = DoubleField("transparency");
		simulatedMaterial.Shine = DoubleField("shine");
		simulatedMaterial.Reflectivity = DoubleField("reflectivity");
		simulatedMaterial.IndexOfRefraction = DoubleField("ior");
		Fields.TryGetValue("alpha-transparency", out bool alphaTransparency);
		simulatedMaterial.AlphaTransparency = alphaTransparency;
		Fields.TryGetValue("physically-based", out bool physicallyBased);
		simulatedMaterial.IsPhysicallyBased = physicallyBased;
		simulatedMaterial.PhysicallyBased.BaseColor = simulatedMaterial.DiffuseColor;
		simulatedMaterial.PhysicallyBased.Metallic = DoubleField("pbr-metallic");
		simulatedMaterial.PhysicallyBased.Roughness = DoubleField("pbr-roughness");
		simulatedMaterial.PhysicallyBased.Specular = DoubleField("pbr-specular");
		foreach (var texture in _textures)
			simulatedMaterial.SetTexture(texture, texture.TextureType);
	}

	private Color ColorField(string key) => Fields.TryGetValue(key, out Color value) ? value : Color.Black;

	private double DoubleField(string key) => Fields.TryGetValue(key, out double value) ? value : 0.0;
}
