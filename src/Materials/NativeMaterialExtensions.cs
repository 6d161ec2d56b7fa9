/*
 * Extension methods on Rhino's Material turn native settings into the values a renderer needs.
 * Each getter branches on IsPhysicallyBased: physically based materials return their
 * PhysicallyBased fields, while legacy materials have the value derived from other settings.
 * Roughness comes from Shine, specular from Reflectivity and opacity, and metalness from the
 * render material's SmellsLikeMetal flag. Opacity, computed as one minus Transparency, also
 * decides whether the tint colour falls back to a constant. The Try methods wrap GetTexture and
 * return true only when a texture of the requested type is found, so the out value is non-null
 * exactly then.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using Eltador.Materials;
using GlmSharp;
using Rhino.DocObjects;
using Color = System.Drawing.Color;

namespace Eltador.Rhino.Plugin.Materials
{
	/// <summary>
	/// Convenience methods for extracting data from Rhinos native <see cref="Material"/> representations in C#.
	/// </summary>
	public static partial class NativeMaterialExtensions
	{
		/// <summary>
		/// Compared against the lowercased material name, so the match ignores case and this
		/// constant must stay lowercase.
		/// </summary>
		private const string GlossyEnvironmentKeyword = "glossyenvironment";

		/// <summary>
		/// Returns true if the material channel for self-illumination/emission has an emission color that is not black.
		/// <para><see cref="Material.EmissionColor"/></para>
		/// </summary>
		public static bool IsSelfIlluminatedMaterial(this Material material)
			=> material.EmissionColor.ToDvec3() != dvec3.Zero;

		/// <summary>
		/// Returns the opacity of a material that is defined by its transparency value.
		/// </summary>
		/// <remarks>
		/// <para><see cref="Material.Transparency"/></para>
		/// </remarks>
		/// <returns> Values from '0.0' to '1.0', where '0.0' means the material should be fully transparent and '1.0' means the material should be not transparent at all. </returns>
		public static double GetOpacity(this Material material) => 1.0 - material.Transparency;

		/// <summary>
		/// Gets the '<see cref="Material.TransparentColor"/>' color.
		/// </summary>
		public static Color GetTintColor(this Material material)
			=> (material.GetOpacity().IsTransparancyMask()) ?
				MaterialConstants.TintColorFallback.ToSolidDrawingColor() :
				material.TransparentColor;

		/// <summary>
		/// Returns the roughness of the material, derived from its shine if the material is not physically based.
		/// </summary>
		public static double GetRoughness(this Material material)
		{
			// Legacy materials have no roughness value, so one is derived from Shine.
			if (!material.IsPhysicallyBased)
				return material.GetRoughnessFromShine();

			return material.PhysicallyBased.Roughness;
		}

		/// <summary>
		/// A higher Shine gives a lower roughness; for example Shine 204 gives 1 - 204 / 255 = 1 -
		/// 0.8 = 0.2, and Shine 0 gives 1.0.
		/// </summary>
		private static double GetRoughnessFromShine(this Material material) => (1.0 - (material.Shine / 255.0));

		/// <summary>
		/// Gets the perfectly specular ("Fresnel reflections") factor of the material.
		/// </summary>
		/// <returns>
		/// A value ranging from '0.0' to '1.0', where '0.0' means the material should be fully diffuse/matte and '1.0' means the material should be perfectly specular/reflective/mirror-like.
		/// </returns>
		public static double GetSpecular(this Material material)
			=> (!material.IsPhysicallyBased) ?
				material.SpecularFromOpacityAndReflectivity() :
				material.PhysicallyBased.Specular;

		/// <summary>
		/// When the opacity counts as a transparency mask, reflectivity is remapped so specular
		/// never drops below 0.25; for example reflectivity 0 gives 0.25, 0.5 gives 0.625 and 1
		/// gives 1.0. Otherwise reflectivity is used unchanged.
		/// </summary>
		private static double SpecularFromOpacityAndReflectivity(this Material material)
			=> (!material.GetOpacity().IsTransparancyMask()) ?
				material.Reflectivity :
				0.25f + material.Reflectivity * 0.75f;

		/// <summary>
		/// Checks if the material is a metal material.
		/// </summary>
		public static bool IsMetal(this Material material)
			=> (!material.IsPhysicallyBased) ?
				material.IsCustomMetal() :
				material.IsPhysicallyBasedMetal();

		/// <summary>
		/// Turns the continuous Metallic value into a yes or no answer using
		/// RhinoMaterialThresholds, whereas GetMetallic returns the raw value.
		/// </summary>
		private static bool IsPhysicallyBasedMetal(this Material material)
			=> RhinoMaterialThresholds.IsMetal(material.PhysicallyBased.Metallic);

		/// <summary>
		/// Some materials have 'SmellsLikeMetal' set to true, but aren't physically based. Use this instead, to get the proper result on all version.
		/// </summary>
		public static bool IsCustomMetal(this Material material)
			=> (!material.IsPhysicallyBased) && (material.RenderMaterial?.SmellsLikeMetal ?? false);

		/// <summary>
		/// Returns the metallic value of the material.
		/// <para>For materials that are not physically based this is '1.0' if the material is a metal and '0.0' otherwise.</para>
		/// </summary>
		public static double GetMetallic(this Material material)
			=> (!material.IsPhysicallyBased) ?
				material.GetMetalFromSmellsLike() :
				material.PhysicallyBased.Metallic;

		/// <summary>
		/// Only reached for legacy materials, where IsMetal goes to IsCustomMetal, so this gives
		/// 1.0 exactly when a RenderMaterial exists and its SmellsLikeMetal flag is set. A null
		/// RenderMaterial gives 0.0.
		/// </summary>
		private static double GetMetalFromSmellsLike(this Material material)
			=> material.IsMetal() ?
				1.0 :
				0.0;

		/// <summary>
		/// Attempts to retrieve <see cref="TextureType.Bitmap"/> from material.
		/// </summary>
		/// <returns>
		/// IF <paramref name="texture"/> is not <see langword="null"/>, there was a result:
		/// <br/>
		/// <see langword="true"/>; IF the material is an ACTIVE, EXPLICIT diffuse texture.
		/// <br/>
		/// <see langword="false"/>; OTHERWISE.
		/// </returns>
		public static bool TryGetDiffuseTexture(this Material material, [NotNullWhen(true)] out Texture texture)
		{
			// GetTexture may yield null, and the boolean result mirrors that so callers can rely
			// on NotNullWhen.
			texture = material.GetTexture(TextureType.Bitmap);
			return texture is not null;
		}

		/// <summary>
		/// Attempts to retrieve <see cref="TextureType.Bump"/> from material.
		/// </summary>
		/// <returns>
		/// IF <paramref name="texture"/> is not <see langword="null"/>, there was a result:
		/// <br/>
		/// <see langword="true"/>; IF the material is an ACTIVE, EXPLICIT-TYPED bump texture.
		/// <br/>
		/// <see langword="false"/>; OTHERWISE.
		/// </returns>
		public static bool TryGetBumpTexture(this Material material, [NotNullWhen(true)] out Texture texture)
		{
			texture = material.GetTexture(TextureType.Bump);
			return texture is not null;
		}

		/// <summary>
		/// Attempts to retrieve <see cref="TextureType.Transparency"/> from material.
		/// </summary>
		/// <returns>
		/// IF <paramref name="texture"/> is not <see langword="null"/>, there was a result:
		/// <br/>
		/// <see langword="true"/>; IF the material is an ACTIVE, EXPLICIT-TYPED opacity texture.
		/// <br/>
		/// <see langword="false"/>; OTHERWISE.
		/// </returns>
		public static bool TryGetOpacityTexture(this Material material, [NotNullWhen(true)] out Texture texture)
		{
			texture = material.GetTexture(TextureType.Transparency);
			return texture is not null;
		}

		/// <summary>
		/// Attempts to retrieve <see cref="TextureType.PBR_Roughness"/> from material.
		/// </summary>
		/// <returns>
		/// IF <paramref name="texture"/> is not <see langword="null"/>, there was a result:
		/// <br/>
		/// <see langword="true"/>; IF the material is an ACTIVE, EXPLICIT-TYPED roughness texture.
		/// <br/>
		/// <see langword="false"/>; OTHERWISE.
		/// </returns>
		public static bool TryGetRoughnessTexture(this Material material, [NotNullWhen(true)] out Texture? texture)
		{
			// The out parameter must be assigned on every path, and starting at null makes the
			// final false return hand back null.
			texture = null;
			if (material.IsPhysicallyBased)
			{
				// Physically based materials keep roughness in their own texture channel, so no
				// name check is needed.
				texture = material.GetTexture(TextureType.PBR_Roughness);
				return texture is not null;
			}

			// A null Name is treated as no match instead of throwing. Legacy materials whose name
			// contains the keyword, such as "My GlossyEnvironment", take their roughness texture
			// from another channel.
			if (material.Name?.ToLowerInvariant().Contains(GlossyEnvironmentKeyword) ?? false)
			{
				// Resolves the TextureType member named "Emap" by name at runtime and casts the
				// boxed result back to TextureType.
				texture = material.GetTexture((TextureType)TextureType.Parse(typeof(TextureType), "Emap"));
				return texture is not null;
			}

			// Other legacy materials have no roughness texture source.
			return false;
		}
	}
}
