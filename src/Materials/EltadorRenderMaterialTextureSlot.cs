using Eltador.Cad.Materials;
using GlmSharp;

namespace Eltador.Rhino.Plugin.Materials
{
	/// <summary>
	/// This represents a texture slot type in the 'Eltador Render' RenderMaterial context.
	/// </summary>
	public class EltadorRenderMaterialTextureSlot
	{
		/// <summary>
		/// Default slot that can be used when reverting to the root of UsdPreviewSurface is needed.
		/// </summary>
		public static EltadorRenderMaterialTextureSlot Default => new EltadorRenderMaterialTextureSlot()
		{
			FilePath = string.Empty,
			Brightness = 1f,
			IsInverted = false,
			UseExplicitTransformation = false,
			Transform = dmat3.Identity,
			WorldCoordinateSystemType = WorldCoordinateSystemType.WorldXy
		};

		/// <summary>
		/// If this texture slot contains a valid file path to a texture.
		/// </summary>
		public bool IsActive => !string.IsNullOrEmpty(FilePath);

		/// <summary>
		/// The absolute file path to the texture resource.
		/// </summary>
		public string FilePath { get; init; }

		/// <summary>
		/// The overall brightness of the texture.
		/// </summary>
		public double Brightness { get; init; }

		/// <summary>
		/// If the color inverts. `!(color)` equals `(color * -1.0) + 1.0`
		/// </summary>
		public bool IsInverted { get; init; }

		/// <summary>
		/// If this texture slot defines a transformation explicitly.
		/// </summary>
		/// <remarks>
		/// Used in cases where this textures transformation is not derived from the owning material.
		/// </remarks>
		public bool UseExplicitTransformation { get; init; }

		/// <summary>
		/// Can be used to define a transformation of the texture mapping independently from what the parent object defines.
		/// <para><see cref="UseExplicitTransformation"/></para>
		/// </summary>
		public dmat3 Transform { get; init; }

		/// <summary>
		/// Defines the coordinate system type that is used to determine the origin and orientation of the transformation.
		/// </summary>
		public WorldCoordinateSystemType WorldCoordinateSystemType { get; init; }
	}
}
