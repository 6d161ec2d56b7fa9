// Stand-in for RhinoCommon's legacy material and texture (Rhino.DocObjects.Material, PhysicallyBasedMaterial, Texture and their enums): plain settable values; a material's RenderMaterial is created on first read.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
	public class Material
	{
		private readonly Dictionary<TextureType, Texture> _textures = new();
		private Rhino.Render.RenderMaterial _renderMaterial;

		public string Name { get; set; } = "";
		public int Index { get; internal set; } = -1;
		internal RhinoDoc Document { get; set; }

		public Color DiffuseColor { get; set; } = Color.FromArgb(255, 255, 255);
		public Color AmbientColor { get; set; } = Color.Black;
		public Color SpecularColor { get; set; } = Color.White;
		public Color ReflectionColor { get; set; } = Color.White;
		public Color TransparentColor { get; set; } = Color.White;
		public Color EmissionColor { get; set; } = Color.Black;
		/// <summary>0 (opaque) .. 1 (clear).</summary>
		public double Transparency { get; set; }
		/// <summary>0 .. 255.</summary>
		public double Shine { get; set; }
		public double Reflectivity { get; set; }
		public double IndexOfRefraction { get; set; } = 1.0;
		public bool AlphaTransparency { get; set; }

		public bool IsPhysicallyBased { get; internal set; }
		public PhysicallyBasedMaterial PhysicallyBased { get; } = new();

		/// <summary>Id of the document render material this material stands for (Guid.Empty when none yet).</summary>
		public Guid RenderMaterialInstanceId { get; set; }

		/// <summary>
		/// The render material of this material: the linked one, or else (as Rhino does on first read) a basic
		/// render material made from these values, which joins the document's render materials.
		/// </summary>
		public Rhino.Render.RenderMaterial RenderMaterial
		{
			get
			{
				if (_renderMaterial != null)
					return _renderMaterial;
				if (Document != null && RenderMaterialInstanceId != Guid.Empty
					&& Rhino.Render.RenderContent.FromId(Document, RenderMaterialInstanceId) is Rhino.Render.RenderMaterial linked)
					return linked;
				var created = Rhino.Render.RenderMaterial.CreateBasicMaterial(this, Document);
				if (Document != null)
				{
					Document.RenderMaterials.Add(created);
					RenderMaterialInstanceId = created.Id;
				}
				else
				{
					_renderMaterial = created;
				}
				return created;
			}
		}

		/// <summary>Links a simulated material back to the render material it was made from.</summary>
		internal void LinkRenderMaterial(Rhino.Render.RenderMaterial renderMaterial) => _renderMaterial = renderMaterial;

		public Texture GetTexture(TextureType which) => _textures.TryGetValue(which, out var texture) ? texture : null;

		public bool SetTexture(Texture texture, TextureType which)
		{
			if (texture == null)
				return _textures.Remove(which);
			texture.TextureType = which;
			_textures[which] = texture;
			return true;
		}

		internal IEnumerable<Texture> Textures => _textures.Values;

		public override string ToString() => $"Material {Name}";
	}

	public class PhysicallyBasedMaterial
	{
		public Color BaseColor { get; internal set; } = Color.White;
		public double Metallic { get; internal set; }
		public double Roughness { get; internal set; } = 0.5;
		public double Specular { get; internal set; } = 0.5;
	}

	public class Texture
	{
		private double[] _alphaBlend = { 1, 0, 0, 0, 0 };

		public Texture() { }

		public TextureType TextureType { get; set; } = TextureType.Bitmap;
		public bool Enabled { get; set; } = true;
		public string FileName { get; set; } = "";
		public Transform UvwTransform { get; set; } = Transform.Identity;
		public bool ApplyUvwTransform { get; set; }
		public TextureCombineMode TextureCombineMode { get; set; } = TextureCombineMode.Modulate;
		/// <summary>Projected in world coordinates on the plane (planar WCS mapping).</summary>
		public bool WcsProjected { get; set; }
		/// <summary>Projected in world coordinates on a box (box WCS mapping).</summary>
		public bool WcsBoxProjected { get; set; }

		public void GetAlphaBlendValues(out double constant, out double a0, out double a1, out double a2, out double a3)
		{
			constant = _alphaBlend[0];
			a0 = _alphaBlend[1];
			a1 = _alphaBlend[2];
			a2 = _alphaBlend[3];
			a3 = _alphaBlend[4];
		}

		public bool SetAlphaBlendValues(double constant, double a0, double a1, double a2, double a3)
		{
			_alphaBlend = new[] { constant, a0, a1, a2, a3 };
			return true;
		}
	}

	public enum TextureType
	{
		None = 0,
		Bitmap = 1,
		Bump = 2,
		Transparency = 3,
		PBR_Roughness = 16,
		Emap = 86,
	}

	public enum TextureCombineMode
	{
		Blend = 1,
		Modulate = 2,
	}

	/// <summary>The stand-in's own projection names (the plug-in's WCS mapping code switches on these).</summary>
	public enum TextureProjectionModes
	{
		SurfaceIntersection = 0,
		Local = 1,
		CameraSpace = 2,
	}
}
