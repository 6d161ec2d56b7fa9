/*
 * Turns a classic Rhino material into a CAD material, and copies Rhino material values into an
 * Eltador render material. Parsing first picks a material kind from keywords in the name, then
 * checks for self-illumination, then for metal, and otherwise builds a default material. Each kind
 * gathers albedo, height, reflection and, for most kinds, transparency from the Rhino texture
 * slots. Every texture is resolved through the file finder session, and a slot whose file can't be
 * found counts as absent. The update path keeps the session in _finderSession, which its helpers
 * read.
 */
using System;
using Eltador.Materials;
using GlmSharp;
using Rhino.DocObjects;
using Eltador.Rhino.Plugin.FileSystem;
using BumpTexture = Rhino.DocObjects.Texture;
using CarpetMaterial = Eltador.Cad.Materials.CarpetMaterial;
using ImageTexture = Eltador.Cad.Materials.ImageTexture;
using MaskTextureTransparencySettings = Eltador.Cad.Materials.MaskTextureTransparencySettings;
using Material = Eltador.Cad.Materials.Material;
using MaterialKeywordConstants = Eltador.Materials.MaterialKeywordConstants;
using MaterialKeywordFamily = Eltador.Materials.MaterialKeywordFamily;
using MaterialThresholds = Eltador.Materials.MaterialThresholds;
using OpacityTexture = Rhino.DocObjects.Texture;
using PlainRoughnessSettings = Eltador.Cad.Materials.PlainRoughnessSettings;
using RenderMaterial = Rhino.Render.RenderMaterial;
using RoughnessSettings = Eltador.Cad.Materials.RoughnessSettings;
using Transformation = Eltador.Cad.Materials.Transformation;
using Type = System.Type;
using SlotSource = Eltador.Cad.Materials.SlotSource;
using WaterMaterial = Eltador.Cad.Materials.WaterMaterial;

namespace Eltador.Rhino.Plugin.Materials
{
	public partial class NativeMaterialParser
	{
		public Material ParseToCadMaterial(global::Rhino.DocObjects.Material material, string materialName, IFileFinderSession fileFinderSession)
		{
			// A null name is treated as empty, so the keyword lookup still runs; a material named
			// Brick becomes "NativeRhinoMaterial_Brick", and a nameless one
			// "NativeRhinoMaterial_".
			materialName ??= string.Empty;
			var cadMaterial = ParseMaterialTypes(materialName, material, fileFinderSession);

			cadMaterial.Name = "NativeRhinoMaterial_" + materialName;
			return cadMaterial;
		}

		
		private Material ParseMaterialTypes(string materialName, global::Rhino.DocObjects.Material material, IFileFinderSession fileFinderSession)
		{
			// Name keywords take precedence over the material's own properties: a keyword family
			// returns here even when the material is self-illuminated or metal.
			switch (RhinoKeywords.GetFamily(materialName))
			{
				case MaterialKeywordFamily.Water:
					// Water is built from the name alone, without reading the Rhino material.
					return ParseWaterMaterial(materialName);
				case MaterialKeywordFamily.Folliage:
					// Foliage takes only a mask transparency, which is null when no mask texture
					// is found.
					return new Cad.Materials.FoliageMaterial
					{
						Albedo = ParseAlbedoSettings(material, fileFinderSession),
						Height = ParseHeightSettings(material, fileFinderSession),
						Reflection = ParseBasicReflectionSettings(material, materialName, fileFinderSession),
						Transparency = ParseMaskTransparencySettings(material, fileFinderSession)
					};
				case MaterialKeywordFamily.Grass:
					// Grass and carpet carry straw defaults looked up by name and get no
					// transparency.
					return new Cad.Materials.GrassMaterial
					{
						Albedo = ParseAlbedoSettings(material, fileFinderSession),
						Height = ParseHeightSettings(material, fileFinderSession),
						Reflection = ParseBasicReflectionSettings(material, materialName, fileFinderSession),
						Straw = ParseGrassStrawSettings(materialName)
					};
				case MaterialKeywordFamily.Mirror:
					// Mirror forces metallic 1 with roughness 0, metal forces metallic 1 with 0.3,
					// and clearcoat forces metallic 1 with 0.5; each of these replaces the
					// material's own roughness.
					return new Cad.Materials.DefaultMaterial
					{
						Albedo = ParseAlbedoSettings(material, fileFinderSession),
						Height = ParseHeightSettings(material, fileFinderSession),
						Reflection = ParseFullReflectionSettings(material, materialName, fileFinderSession, 1d, 0d),
						Transparency = ParseTransparencySettings(material, fileFinderSession)
					};
				case MaterialKeywordFamily.Metal:
					return new Cad.Materials.DefaultMaterial
					{
						Albedo = ParseAlbedoSettings(material, fileFinderSession),
						Height = ParseHeightSettings(material, fileFinderSession),
						Reflection = ParseFullReflectionSettings(material, materialName, fileFinderSession, 1d, 0.3),
						Transparency = ParseTransparencySettings(material, fileFinderSession)
					};
				case MaterialKeywordFamily.FrostedGlass:
					// Frosted glass requests solid-glass transparency, which applies only when no
					// transparency texture is found.
					return new Cad.Materials.DefaultMaterial
					{
						Albedo = ParseAlbedoSettings(material, fileFinderSession),
						Height = ParseHeightSettings(material, fileFinderSession),
						Reflection = ParseFullReflectionSettings(material, materialName, fileFinderSession),
						Transparency = ParseTransparencySettings(material, fileFinderSession, true)
					};
				case MaterialKeywordFamily.Clearcoat:
					return new Cad.Materials.ClearcoatMaterial
					{
						Albedo = ParseAlbedoSettings(material, fileFinderSession),
						Height = ParseHeightSettings(material, fileFinderSession),
						Reflection = ParseFullReflectionSettings(material, materialName, fileFinderSession, 1d, 0.5)
					};
				case MaterialKeywordFamily.Carpet:
					return new CarpetMaterial
					{
						Albedo = ParseAlbedoSettings(material, fileFinderSession),
						Height = ParseHeightSettings(material, fileFinderSession),
						Reflection = ParseBasicReflectionSettings(material, materialName, fileFinderSession),
						Straw = ParseCarpetStrawSettings(materialName)
					};
			}

			// Without a keyword, self-illumination is checked before metal, so a self-illuminated
			// metal material is parsed as self-illuminated.
			if (material.IsSelfIlluminatedMaterial())
			{
				return new Cad.Materials.SelfIlluminatedMaterial
				{
					Albedo = ParseAlbedoSettings(material, fileFinderSession),
					Height = ParseHeightSettings(material, fileFinderSession),
					Reflection = ParseBasicReflectionSettings(material, materialName, fileFinderSession),
					Transparency = ParseMaskTransparencySettings(material, fileFinderSession),
					Illumination = ParseIlluminationSettings(material)
				};
			}

			// Metal detected from the render material gets the same overrides as the Metal
			// keyword.
			if (material.IsMetalMaterial())
			{
				return new Cad.Materials.DefaultMaterial
				{
					Albedo = ParseAlbedoSettings(material, fileFinderSession),
					Height = ParseHeightSettings(material, fileFinderSession),
					Reflection = ParseFullReflectionSettings(material, materialName, fileFinderSession, 1d, 0.3),
					Transparency = ParseTransparencySettings(material, fileFinderSession)
				};
			}

			return new Cad.Materials.DefaultMaterial
			{
				Albedo = ParseAlbedoSettings(material, fileFinderSession),
				Height = ParseHeightSettings(material, fileFinderSession),
				Reflection = ParseFullReflectionSettings(material, materialName, fileFinderSession),
				Transparency = ParseTransparencySettings(material, fileFinderSession)
			};
		}

		private Cad.Materials.AlbedoSettings ParseAlbedoSettings(global::Rhino.DocObjects.Material material, IFileFinderSession fileFinderSession)
		{
			// Metal materials take their base colour from the reflection colour instead of the
			// diffuse colour.
			var diffuseColor = material.IsMetalMaterial() ? material.ReflectionColor.ToDvec3() : material.DiffuseColor.ToDvec3();
			var albedoTexture = GetDiffuseTexture(material);
			var albedoTextureSource = FindAndParseImageTexture(albedoTexture, fileFinderSession);
			// When no diffuse texture resolves, the albedo is a plain colour.
			if (albedoTextureSource == null)
			{
				return new Cad.Materials.ColorAlbedoSettings
				{
					Color = diffuseColor
				};
			}

			// The first alpha blend value of the diffuse texture is the image fade.
			// MaterialThresholds decides whether the texture blends with the colour (a coloured
			// texture albedo) or stands alone.
			albedoTexture.GetAlphaBlendValues(
				out var albedoTransparency,
				out _, out _, out _, out _
			);
			if (MaterialThresholds.IsColoredAlbedoTexture(albedoTransparency))
			{
				return new Cad.Materials.ColoredTextureAlbedoSettings
				{
					Texture = albedoTextureSource,
					ImageFade = albedoTransparency,
					Color = diffuseColor,
					TintColor = MaterialConstants.TintColorFallback
				};
			}

			return new Cad.Materials.TextureAlbedoSettings
			{
				Texture = albedoTextureSource,
				TintColor = MaterialConstants.TintColorFallback
			};
		}

		private Cad.Materials.HeightSettings ParseHeightSettings(global::Rhino.DocObjects.Material material, IFileFinderSession fileFinderSession)
		{
			var bumpTexture = GetBumpTexture(material);
			var bumpTextureSource = FindAndParseImageTexture(bumpTexture, fileFinderSession);
			// Height settings are null when no bump texture resolves; otherwise the bump texture's
			// first alpha blend value becomes the height.
			if (bumpTextureSource == null)
			{
				return null;
			}

			bumpTexture.GetAlphaBlendValues(
				out var bumpHeight,
				out _, out _, out _, out _
			);

			return new Cad.Materials.UnspecifiedHeightSettings
			{
				Height = bumpHeight,
				Texture = bumpTextureSource
			};
		}

		private Cad.Materials.FullReflectionSettings ParseFullReflectionSettings(global::Rhino.DocObjects.Material material, string materialName, IFileFinderSession fileFinderSession, double? keywordMetallic = null, double? keywordRoughness = null)
		{
			// Metallic defaults to 0 unless a keyword sets it, while specular always comes from
			// the material.
			return new Cad.Materials.FullReflectionSettings
			{
				Metallic = keywordMetallic ?? 0,
				Specular = material.GetSpecular(),
				Roughness = ParseRoughnessSettings(material, materialName, fileFinderSession, keywordRoughness)
			};
		}

		private Cad.Materials.BasicReflectionSettings ParseBasicReflectionSettings(global::Rhino.DocObjects.Material material, string materialName, IFileFinderSession fileFinderSession)
		{
			return new Cad.Materials.BasicReflectionSettings
			{
				Specular = material.GetSpecular(),
				Roughness = ParseRoughnessSettings(material, materialName, fileFinderSession)
			};
		}

		private Cad.Materials.RoughnessSettings ParseRoughnessSettings(global::Rhino.DocObjects.Material material, string materialName, IFileFinderSession fileFinderSession, double? keywordRoughness = null)
		{
			// A keyword roughness, when given, replaces the material's roughness in the plain
			// settings.
			var plainRoughness = material.GetRoughness();
			var plainRoughnessSettings = new PlainRoughnessSettings
			{
				Roughness = keywordRoughness ?? plainRoughness
			};

			// Only names containing "glossyenvironment", in any letter case, may use a texture for
			// roughness; a null name gets the plain settings.
			if (materialName?.ToLowerInvariant().Contains("glossyenvironment") != true)
			{
				return plainRoughnessSettings;
			}

			// The environment map texture serves as the roughness texture. If it doesn't resolve,
			// the plain settings are kept; if it does, any keyword roughness is dropped.
			var environmentTexture = GetEnvironmentTexture(material);
			var environmentTextureSource = FindAndParseImageTexture(environmentTexture, fileFinderSession);

			if (environmentTextureSource == null)
			{
				return plainRoughnessSettings;
			}

			return new Cad.Materials.TextureRoughnessSettings
			{
				RoughnessTexture = environmentTextureSource
			};
		}

		private Cad.Materials.MaskTextureTransparencySettings ParseMaskTransparencySettings(global::Rhino.DocObjects.Material material, IFileFinderSession fileFinderSession)
		{
			var transparencyTextureSource = ParseTransparencyTexture(material, fileFinderSession);

			// The result is null when neither a transparency texture nor a usable diffuse alpha
			// channel is found.
			if (transparencyTextureSource == null) return null;

			return new Cad.Materials.MaskTextureTransparencySettings
			{
				MaskTexture = transparencyTextureSource
			};
		}

		private Cad.Materials.TransparencySettings ParseTransparencySettings(global::Rhino.DocObjects.Material material, IFileFinderSession fileFinderSession, bool isSolidGlass = false)
		{
			// With mask-level opacity the tint falls back to the constant; otherwise it is the
			// material's transparent colour.
			var tintColor = MaterialThresholds.IsTransparancyMask(material.GetOpacity()) ? MaterialConstants.TintColorFallback : material.TransparentColor.ToDvec3();
			var transparencyTextureSource = ParseTransparencyTexture(material, fileFinderSession);
			// Without a transparency texture, opacity, refractive index and tint are kept: as
			// frosted glass for solid glass, and as alpha transparency otherwise.
			if (transparencyTextureSource == null)
			{
				if (isSolidGlass)
				{
					return new Cad.Materials.FrostedGlassTransparencySettings
					{
						Opacity = material.GetOpacity(),
						RefractiveIndex = material.IndexOfRefraction,
						TintColor = tintColor
					};
				}

				return new Cad.Materials.AlphaTransparencySettings
				{
					Opacity = material.GetOpacity(),
					RefractiveIndex = material.IndexOfRefraction,
					TintColor = tintColor
				};
			}

			// A texture combined with mask-level opacity is a pure mask; otherwise the texture is
			// kept alongside opacity, refraction and tint.
			if (MaterialThresholds.IsTransparancyMask(material.GetOpacity()))
			{
				return new Cad.Materials.MaskTextureTransparencySettings
				{
					MaskTexture = transparencyTextureSource
				};
			}

			return new Cad.Materials.TransparencyTextureTransparencySettings
			{
				Opacity = material.GetOpacity(),
				RefractiveIndex = material.IndexOfRefraction,
				TintColor = tintColor,
				TransparencyTexture = transparencyTextureSource
			};
		}

		private Cad.Materials.ImageTexture ParseTransparencyTexture(global::Rhino.DocObjects.Material material, IFileFinderSession fileFinderSession)
		{
			var opacityTexture = GetOpacityTexture(material);
			var transparancyTextureSource = FindAndParseImageTexture(opacityTexture, fileFinderSession);
			// A dedicated transparency texture is used first; its slot reads the image's alpha
			// channel when the image has one, and the image itself otherwise.
			if (transparancyTextureSource != null)
			{
				transparancyTextureSource.Slot = fileFinderSession.HasAlphaChannel(transparancyTextureSource.ImageSource)
					? SlotSource.MaskAlphaChannel
					: SlotSource.Mask;
				return transparancyTextureSource;
			}

			var diffuseTexture = GetDiffuseTexture(material);
			var alphaTextureSource = FindAndParseImageTexture(diffuseTexture, fileFinderSession);

			var isMask = MaterialThresholds.IsTransparancyMask(material.GetOpacity());

			//check if diffuseTexture has alpha
			var hasAlpha = alphaTextureSource != null && fileFinderSession.HasAlphaChannel(alphaTextureSource.ImageSource) && material.AlphaTransparency;

			// The diffuse image serves as a mask only when three things hold: the opacity counts
			// as a mask, the image has an alpha channel, and the material's AlphaTransparency flag
			// is on. EltadorRenderMaterialParser.UpdateTransparencyTexture sets that flag for this
			// case.
			if (isMask && hasAlpha)
			{
				alphaTextureSource.Slot = SlotSource.MaskAlphaChannel;
				return alphaTextureSource;
			}

			return null;
		}

		private Cad.Materials.StrawSettings ParseGrassStrawSettings(string name)
		{
			// Straw defaults depend only on the name, with separate lookups for grass and carpet.
			return RhinoKeywords.GetGrassDefault(name);
		}

		private Cad.Materials.StrawSettings ParseCarpetStrawSettings(string name)
		{
			return RhinoKeywords.GetCarpetDefault(name);
		}

		private Cad.Materials.ImageTexture FindAndParseImageTexture(global::Rhino.DocObjects.Texture texture, IFileFinderSession fileFinderSession)
		{
			var possibleTextureSlot = ToTextureSlot(texture, fileFinderSession);
			// Any slot that isn't active gives null, which callers read as no texture.
			if (!possibleTextureSlot.IsActive)
			{
				return null;
			}

			// The slot starts as Normal, and transparency parsing may later switch it to a mask
			// slot. The path is the one the finder resolved, not necessarily the texture's own
			// file name.
			return new ImageTexture
			{
				Slot = SlotSource.Normal,
				Brightness = possibleTextureSlot.Brightness,
				IsInverted = possibleTextureSlot.IsInverted,
				Transformation = possibleTextureSlot.Transform,
				ImageSource = new Cad.Materials.FilepathTextureSource
				{
					Filepath = possibleTextureSlot.FilePath
				}
			};
		}

		public void UpdateRenderMaterial(global::Rhino.DocObjects.Material source, EltadorRenderMaterial target, IFileFinderSession finderSession)
		{
			// The session is kept in a field for the update helpers that resolve textures through
			// ToTextureSlot; it is stored before the target is checked for null.
			_finderSession = finderSession;
			if (target == null)
			{
				throw new ArgumentNullException(nameof(target));
			}

			UpdateRenderMaterial(source, target);
		}

		private void UpdateReflectionSettings(global::Rhino.DocObjects.Material source, EltadorRenderMaterial target)
		{
			UpdateRoughnessTexture(source, target);
			// The plain update sets metallic to 0 and takes specular and roughness from the
			// material; a roughness texture is added only for glossyenvironment names.
			target.Metallic = 0;
			target.Specular = source.GetSpecular();
			target.Roughness = source.GetRoughness();
		}

		private void UpdateReflectionSettings(global::Rhino.DocObjects.Material source, EltadorRenderMaterial target, Cad.Materials.FullReflectionSettings reflectionSettings)
		{
			target.Metallic = reflectionSettings.Metallic;
			target.Specular = source.GetSpecular();
			// This overload expects plain roughness settings, and any other kind throws
			// InvalidCastException at the cast. The material's own roughness is ignored here.
			target.Roughness = ((PlainRoughnessSettings) reflectionSettings.Roughness).Roughness;
		}

		private void UpdateClearcoatReflectionSettings(global::Rhino.DocObjects.Material source, EltadorRenderMaterial target)
		{
			UpdateRoughnessTexture(source, target);
			// Clearcoat takes its metallic and roughness from the keyword constant, plus a
			// roughness texture for glossyenvironment names.
			UpdateReflectionSettings(source, target, MaterialKeywordConstants.ClearcoatReflection);
		}

		private void UpdateTransparencyTexture(global::Rhino.DocObjects.Material source, EltadorRenderMaterial eltadorRenderMaterial, OpacityTexture transparencyTexture)
		{
			// With mask-level opacity the mask texture update runs instead, and the transparency
			// slot isn't touched here.
			if (MaterialThresholds.IsTransparancyMask(source.GetOpacity()))
			{
				UpdateMaskTexture(source, eltadorRenderMaterial);

				return;
			}

			// A null or disabled texture leaves the target's transparency slot as it was.
			if (transparencyTexture != null && transparencyTexture.Enabled)
			{
				eltadorRenderMaterial.TransparencyTexture = ToTextureSlot(transparencyTexture, _finderSession);
			}
		}

		private void UpdateRoughnessTexture(global::Rhino.DocObjects.Material source, EltadorRenderMaterial target)
		{
			// This checks source.Name, whereas parsing checks the name passed in; a target whose
			// source name doesn't match keeps its current roughness texture.
			if (source.Name?.ToLowerInvariant().Contains("glossyenvironment") == true)
			{
				var environmentTexture = GetEnvironmentTexture(source);
				target.RoughnessTexture = ToTextureSlot(environmentTexture, _finderSession);
			}
		}

		private void UpdateStrawSettings(Cad.Materials.StrawSettings strawSettings, EltadorRenderMaterial target)
		{
			// This is the same copy as CadMaterialParser.UpdateFromStrawSettings.
			target.GrassHeight = strawSettings.Height;
			target.GrassHeightVariation = strawSettings.HeightVariation;
		}

		public static EltadorRenderMaterialTextureSlot ToTextureSlot(global::Rhino.DocObjects.Texture texture, IFileFinderSession fileFinderSession)
		{
			// A null, disabled or unnamed texture, or one whose file the session can't find, gives
			// EltadorRenderMaterialTextureSlot.Default.
			if (texture == null || !texture.Enabled)
			{
				return EltadorRenderMaterialTextureSlot.Default;
			}

			var filePath = texture.FileName;
			if (string.IsNullOrEmpty(filePath))
			{
				return EltadorRenderMaterialTextureSlot.Default;
			}

			// TryFindFile may rewrite filePath through ref, so the slot stores the resolved path.
			if (!fileFinderSession.TryFindFile(ref filePath))
			{
				return EltadorRenderMaterialTextureSlot.Default;
			}

			// Brightness and inversion are set to neutral values, and the UVW transform is always
			// marked explicit and converted to a GLM matrix.
			return new EltadorRenderMaterialTextureSlot
			{
				Brightness = 1.0,
				IsInverted = false,
				UseExplicitTransformation = true,
				Transform = RhinoUvwConverter.ConvertRhinoUvwToGlm(texture.UvwTransform),
				FilePath = filePath
			};
		}

		private static global::Rhino.DocObjects.Texture GetDiffuseTexture(global::Rhino.DocObjects.Material material) => material.GetTexture(TextureType.Bitmap);

		private static BumpTexture GetBumpTexture(global::Rhino.DocObjects.Material material) => material.GetTexture(TextureType.Bump);

		private static OpacityTexture GetOpacityTexture(global::Rhino.DocObjects.Material material) => material.GetTexture(TextureType.Transparency);
		
		/// <summary>
		/// The Emap texture type is looked up by name at run time; Enum.Parse throws
		/// ArgumentException if TextureType has no member of that name.
		/// </summary>
		private static global::Rhino.DocObjects.Texture GetEnvironmentTexture(global::Rhino.DocObjects.Material material) => material.GetTexture((TextureType) Enum.Parse(typeof(TextureType), "Emap"));
	}
}
