/*
 * Converts a native Rhino material into renderer material data in one of two ways.
 * ParseToCadMaterial builds a new CAD material tree, and UpdateRenderMaterial writes fields into
 * an existing render material record. Both paths pick a handling in the same order: first the
 * keyword family found in the material name, then self-illumination, then custom metal, and
 * finally a default. Every texture goes through ToTextureSlot, which locates the file through the
 * finder session and builds a projection transform from the texture's UVW transform and the
 * document unit. The finder session and document unit are held in fields that each public entry
 * point sets before any texture is resolved, so one instance serves one conversion at a time.
 */
using System;
using System.IO;
using Eltador.Cad.Materials;
using Eltador.Materials;
using Eltador.Rhino.Plugin.FileSystem;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Rhino.Render;
using Material = Rhino.DocObjects.Material;
using Texture = Rhino.DocObjects.Texture;

namespace Eltador.Rhino.Plugin.Materials
{
    public partial class NativeMaterialParser
    {
        /// <summary>
        /// Set by both public entry points and read whenever a texture file is located or checked
        /// for an alpha channel; the private helpers depend on an entry point having set it first.
        /// </summary>
        private IFileFinderSession _finderSession;
        /// <summary>
        /// Read only when a texture slot's transform is built, so that UVW mapping is converted in
        /// the document's units.
        /// </summary>
        private UnitSystem _documentUnit;

        /// <summary>
        /// The fields are assigned before parsing because the texture helpers read them. A null
        /// name becomes empty so the family lookup and the name prefix both work; for example "Oak"
        /// gives a result named "NativeRhinoMaterial_Oak", and null gives "NativeRhinoMaterial_".
        /// </summary>
        public Cad.Materials.Material? ParseToCadMaterial(Material material, string? materialName, IFileFinderSession fileFinderSession, UnitSystem documentUnit)
        {
            _documentUnit = documentUnit;
            _finderSession = fileFinderSession;

            materialName ??= string.Empty;
            var cadMaterial = ParseMaterialTypes(materialName, material);
            cadMaterial.Name = "NativeRhinoMaterial_" + materialName;
            return cadMaterial;
        }

        private Cad.Materials.Material ParseMaterialTypes(string materialName, Material material)
        {
            // The keyword family in the name outranks the material's own properties. A
            // water-family name yields water even if the native material is self-illuminated or
            // metallic; only names that match no family fall through to the property checks below.
            switch (RhinoKeywords.GetFamily(materialName))
            {
                case MaterialKeywordFamily.WaterFamily:
                    // Water ignores the native material completely, and every water parameter
                    // comes from the name alone.
                    return ParseWaterMaterial(materialName);
                case MaterialKeywordFamily.FoliageFamily:
                    // Foliage takes only mask-style transparency, which is null when no usable
                    // mask texture is found, so the result then has no transparency.
                    return new Cad.Materials.FoliageMaterial
                    {
                        Albedo = ParseAlbedoSettings(material),
                        Height = ParseHeightSettings(material),
                        Reflection = ParseBasicReflectionSettings(material, materialName),
                        Transparency = ParseMaskTransparencySettings(material)
                    };
                case MaterialKeywordFamily.GrassFamily:
                    return new Cad.Materials.GrassMaterial
                    {
                        Albedo = ParseAlbedoSettings(material),
                        Height = ParseHeightSettings(material),
                        Reflection = ParseBasicReflectionSettings(material, materialName),
                        GrassSettings = ParseGrassSettings(materialName)
                    };
                // Mirror forces metallic to 1 and roughness to 0, replacing the native values. A
                // resolvable roughness texture still applies, with 0 as its fallback.
                case MaterialKeywordFamily.MirrorFamily:
                    return new Cad.Materials.DefaultMaterial
                    {
                        Albedo = ParseAlbedoSettings(material),
                        Height = ParseHeightSettings(material),
                        Reflection = ParseFullReflectionSettings(material, materialName, 1, 0),
                        Transparency = ParseTransparencySettings(material)
                    };
                // Metal forces metallic to 1 and roughness to 0.3, whatever the native material
                // says. For example, a native roughness of 0.8 becomes 0.3.
                case MaterialKeywordFamily.MetalFamily:
                    return new Cad.Materials.DefaultMaterial
                    {
                        Albedo = ParseAlbedoSettings(material),
                        Height = ParseHeightSettings(material),
                        Reflection = ParseFullReflectionSettings(material, materialName, 1, 0.3),
                        Transparency = ParseTransparencySettings(material)
                    };
                // The solid-glass flag changes the result only when no transparency texture
                // resolves; a textured material gets the same transparency kinds as the default.
                case MaterialKeywordFamily.FrostedGlassFamily:
                    return new Cad.Materials.DefaultMaterial
                    {
                        Albedo = ParseAlbedoSettings(material),
                        Height = ParseHeightSettings(material),
                        Reflection = ParseFullReflectionSettings(material, materialName),
                        Transparency = ParseTransparencySettings(material, true)
                    };
                // Clearcoat sets no transparency at all, so any opacity or opacity texture on the
                // native material is dropped.
                case MaterialKeywordFamily.ClearcoatFamily:
                    return new Cad.Materials.ClearcoatMaterial
                    {
                        Albedo = ParseAlbedoSettings(material),
                        Height = ParseHeightSettings(material),
                        Reflection = ParseFullReflectionSettings(material, materialName, 1, 0.5)
                    };
                // Carpet takes its pile settings from the name and its colour, bump and reflection
                // from the native material, and it has no transparency.
                case MaterialKeywordFamily.CarpetFamily:
                    return new Cad.Materials.CarpetMaterial
                    {
                        Albedo = ParseAlbedoSettings(material),
                        Height = ParseHeightSettings(material),
                        Reflection = ParseBasicReflectionSettings(material, materialName),
                        CarpetSettings = ParseCarpetSettings(materialName)
                    };
            }

            // Self-illumination is tested before custom metal, so a material that passes both
            // checks becomes self-illuminated.
            if (material.IsSelfIlluminatedMaterial())
            {
                return new Cad.Materials.SelfIlluminatedMaterial
                {
                    Albedo = ParseAlbedoSettings(material),
                    Height = ParseHeightSettings(material),
                    Reflection = ParseBasicReflectionSettings(material, materialName),
                    Transparency = ParseMaskTransparencySettings(material),
                    Illumination = ParseIlluminationSettings(material)
                };
            }

            // A custom metal receives the same forced values as the metal keyword family, even
            // though its name matched no family.
            if (material.IsCustomMetal())
            {
                return new Cad.Materials.DefaultMaterial
                {
                    Albedo = ParseAlbedoSettings(material),
                    Height = ParseHeightSettings(material),
                    Reflection = ParseFullReflectionSettings(material, materialName, 1, 0.3),
                    Transparency = ParseTransparencySettings(material)
                };
            }

            // The fallback keeps the native metallic and roughness values because no keyword
            // overrides are passed.
            return new Cad.Materials.DefaultMaterial
            {
                Albedo = ParseAlbedoSettings(material),
                Height = ParseHeightSettings(material),
                Reflection = ParseFullReflectionSettings(material, materialName),
                Transparency = ParseTransparencySettings(material)
            };
        }

        private Cad.Materials.Material ParseWaterMaterial(string name)
        {
            return RhinoKeywords.GetWaterDefault(name);
        }

        /// <summary>
        /// A material that counts as metal takes its base colour from the reflection colour instead
        /// of the diffuse colour. If the diffuse texture is missing, cannot be found or is skipped,
        /// only the plain colour is returned.
        /// </summary>
        private AlbedoSettings ParseAlbedoSettings(Material material)
        {
            var albedoColor = material.IsMetal() ? material.ReflectionColor.ToDvec3() : material.DiffuseColor.ToDvec3();

            if (material.TryGetDiffuseTexture(out var diffuseTexture))
            {

                var imageTexture = FindAndParseImageTexture(diffuseTexture);
                if (imageTexture != null)
                {
                    // Only the first blend value is used, as the image fade that decides between a
                    // coloured texture and a pure texture.
                    diffuseTexture.GetAlphaBlendValues(out double imageFade, out _, out _, out _, out _);

                    // Above the threshold the texture is blended with the albedo colour, so the
                    // colour is stored along with the fade. Otherwise the colour is discarded and
                    // only the texture remains.
                    if (MaterialThresholds.IsColoredAlbedoTexture(imageFade))
                    {
                        return new ColoredTextureAlbedoSettings
                        {
                            Texture = imageTexture,
                            ImageFade = imageFade,
                            Color = albedoColor,
                            TintColor = MaterialConstants.TintColorFallback
                        };
                    }
            
                    return new TextureAlbedoSettings
                    {
                        Texture = imageTexture,
                        TintColor = MaterialConstants.TintColorFallback
                    };
                }
            }

            return new ColorAlbedoSettings
            {
                Color = albedoColor
            };
        }

        /// <summary>
        /// Returns null when no bump texture resolves to an image, so callers must accept a
        /// material without height data.
        /// </summary>
        private HeightSettings? ParseHeightSettings(Material material)
        {
            if (material.TryGetBumpTexture(out var bumpTexture))
            {
                var imageTexture = FindAndParseImageTexture(bumpTexture);
                if (imageTexture != null)
                {
                    // The first blend value becomes the height amount, which is read the same way
                    // as the image fade for albedo.
                    bumpTexture.GetAlphaBlendValues(out double amount, out _, out _, out _, out _);

                    return new UnspecifiedHeightSettings
                    {
                        Height = amount,
                        Texture = imageTexture
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// A keyword value replaces the material's metallic value only when one is passed; specular
        /// always comes from the material.
        /// </summary>
        private FullReflectionSettings ParseFullReflectionSettings(Material material, string materialName, double? keywordMetallic = null, double? keywordRoughness = null)
        {
            return new FullReflectionSettings
            {
                Metallic = keywordMetallic ?? material.GetMetallic(),
                Specular = material.GetSpecular(),
                Roughness = ParseRoughnessSettings(material, materialName, keywordRoughness)
            };
        }

        private BasicReflectionSettings ParseBasicReflectionSettings(Material material, string materialName)
        {
            return new BasicReflectionSettings
            {
                Specular = material.GetSpecular(),
                Roughness = ParseRoughnessSettings(material, materialName)
            };
        }

        /// <summary>
        /// A keyword roughness replaces the native roughness both as the plain value and as the
        /// fallback for a roughness texture. A texture that is missing or cannot be found leaves
        /// the plain setting.
        /// </summary>
        private RoughnessSettings ParseRoughnessSettings(Material material, string materialName, double? keywordRoughness = null)
        {
            var roughness = material.GetRoughness();

            var plainRoughnessSettings = new PlainRoughnessSettings
            {
                Roughness = keywordRoughness ?? roughness
            };

            if (!material.TryGetRoughnessTexture(out var roughnessTexture))
            {
                return plainRoughnessSettings;
            }

            var imageTexture = FindAndParseImageTexture(roughnessTexture); 
            if (imageTexture == null)
            {
                return plainRoughnessSettings;
            }

            return new TextureRoughnessSettings
            {
                RoughnessTexture = imageTexture,
                RoughnessFallback = keywordRoughness ?? roughness
            };
        }

        /// <summary>
        /// Returns null instead of an empty setting when there is no mask texture, which leaves the
        /// material opaque.
        /// </summary>
        private MaskTextureTransparencySettings? ParseMaskTransparencySettings(Material material)
        {
            var imageTexture = ParseTransparencyTexture(material);
            if (imageTexture == null)
            {
                return null;
            }

            return new MaskTextureTransparencySettings
            {
                MaskTexture = imageTexture
            };
        }

        /// <summary>
        /// There are four possible results. With no texture, it is frosted-glass or alpha
        /// transparency depending on the flag. With a texture and mask-level opacity, it is a pure
        /// mask. With a texture and any other opacity, it is textured transparency with tint.
        /// </summary>
        private TransparencySettings ParseTransparencySettings(Material material, bool isSolidGlass = false)
        {
            // At mask-level opacity the tint is set to the neutral fallback instead of the
            // transparent colour, so a cut-out mask does not tint the surface.
            var tint = MaterialThresholds.IsTransparancyMask(material.GetOpacity()) 
                ? MaterialConstants.TintColorFallback
                : material.TransparentColor.ToDvec3();
           
            var imageTexture = ParseTransparencyTexture(material);
            if (imageTexture == null)
            {
                if (isSolidGlass)
                {
                    return new FrostedGlassTransparencySettings
                    {
                        Opacity = material.GetOpacity(),
                        RefractiveIndex = material.IndexOfRefraction,
                        TintColor = tint
                    };
                }

                return new AlphaTransparencySettings
                {
                    Opacity = material.GetOpacity(),
                    RefractiveIndex = material.IndexOfRefraction,
                    TintColor = tint
                };
            }

            // This repeats the opacity test from the tint step because a mask result keeps only
            // the texture and drops opacity, refraction and tint.
            if (MaterialThresholds.IsTransparancyMask(material.GetOpacity()))
            {
                return new MaskTextureTransparencySettings()
                {
                    MaskTexture = imageTexture,
                };
            }

            return new TransparencyTextureTransparencySettings
            {
                Opacity = material.GetOpacity(),
                RefractiveIndex = material.IndexOfRefraction,
                TintColor = tint,
                TransparencyTexture = imageTexture
            };
        }

        /// <summary>
        /// A dedicated opacity texture takes priority over the diffuse texture. The diffuse image
        /// is used only as an alpha cut-out, never as a greyscale opacity map.
        /// </summary>
        private ImageTexture? ParseTransparencyTexture(Material material)
        {
            if (material.TryGetOpacityTexture(out var opacityTexture))
            {
                var imageTexture = FindAndParseImageTexture(opacityTexture);
                if (imageTexture != null)
                {
                    // This overwrites the Custom slot that CreateImageTexture assigns. If the file
                    // has an alpha channel, that channel is used as opacity; otherwise its colour
                    // values are used.
                    imageTexture.Slot = _finderSession.HasAlphaChannel(imageTexture.ImageSource)
                        ? SlotSource.DiffuseAlpha
                        : SlotSource.ExplicitColor;

                    return imageTexture;
                }
            }

            if (material.TryGetDiffuseTexture(out var diffuseTexture))
            {
                var imageTexture = FindAndParseImageTexture(diffuseTexture);
                if (imageTexture != null)
                {
                    var isMask = MaterialThresholds.IsTransparancyMask(material.GetOpacity());
                    // The alpha flag on the native material must also be on, so an image that
                    // merely contains alpha does not make the surface cut out.
                    var hasAlphaChannel = _finderSession.HasAlphaChannel(imageTexture.ImageSource) && material.AlphaTransparency;

                    // The diffuse texture counts only when opacity is at mask level and the alpha
                    // is usable. Otherwise null is returned and the caller treats the material as
                    // untextured.
                    if (isMask && hasAlphaChannel)
                    {
                        imageTexture.Slot = SlotSource.DiffuseAlpha;

                        return imageTexture;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Strength is a fixed value that does not depend on the native material; only the colour
        /// comes from the emission colour.
        /// </summary>
        private IlluminationSettings ParseIlluminationSettings(Material material)
        {
            return new IlluminationSettings
            {
                Color = material.EmissionColor.ToDvec3(),
                Strength = 5000
            };
        }

        private GrassSettings ParseGrassSettings(string name)
        {
            return RhinoKeywords.GetGrassDefault(name);
        }

        private CarpetSettings ParseCarpetSettings(string name)
        {
            return RhinoKeywords.GetCarpetDefault(name);
        }

        /// <summary>
        /// The session and unit fields are assigned before the null check on the target, so they
        /// are already replaced when the exception is thrown.
        /// </summary>
        public void UpdateRenderMaterial(Material source, EltadorRenderMaterial target, IFileFinderSession finderSession, UnitSystem unit)
        {
            _finderSession = finderSession;
            _documentUnit = unit;

            if (target == null) throw new ArgumentNullException(nameof(target));

            UpdateRenderMaterial(source, target);
        }

        /// <summary>
        /// The family is found from the source material's own name, while the parse path uses the
        /// name passed by the caller. The dispatch order matches ParseMaterialTypes, and the two
        /// must be kept in step so both paths classify a material the same way.
        /// </summary>
        private void UpdateRenderMaterial(Material source, EltadorRenderMaterial target)
        {
            var name = source.Name;
            switch (RhinoKeywords.GetFamily(name))
            {
                case MaterialKeywordFamily.WaterFamily:
                    UpdateWater(name, target);
                    return;

                case MaterialKeywordFamily.GrassFamily:
                    UpdateGrass(source, target);
                    return;

                case MaterialKeywordFamily.CarpetFamily:
                    UpdateCarpet(source, target);
                    return;

                case MaterialKeywordFamily.FoliageFamily:
                    UpdateFoliage(source, target);
                    return;

                case MaterialKeywordFamily.FrostedGlassFamily:
                    UpdateFrostedGlass(source, target);
                    return;

                case MaterialKeywordFamily.MirrorFamily:
                    UpdateMirror(source, target);
                    return;
                case MaterialKeywordFamily.MetalFamily:
                    UpdateMetal(source, target);
                    return;
                case MaterialKeywordFamily.ClearcoatFamily:
                    UpdateClearcoat(source, target);
                    return;
            }

            if (source.IsSelfIlluminatedMaterial())
            {
                UpdateSelfIlluminated(source, target);
                return;
            }

            if (source.IsCustomMetal())
            {
                UpdateMetal(source, target);
                return;
            }

            UpdateDefaultMaterial(source, target);
        }

        /// <summary>
        /// Only the material type and the water fields are written, so diffuse, bump, reflection
        /// and transparency fields keep whatever the target already held.
        /// </summary>
        private void UpdateWater(string name, EltadorRenderMaterial target)
        {
            var waterMaterial = RhinoKeywords.GetWaterDefault(name);

            target.MaterialType = MaterialType.Water;
            UpdateWaterSettings(waterMaterial, target);
        }

        private void UpdateGrass(Material source, EltadorRenderMaterial target)
        {
            // Grass height and variation come only from the name; the native material supplies
            // colour, bump and reflection.
            var grassSettings = RhinoKeywords.GetGrassDefault(source.Name);

            target.MaterialType = MaterialType.Grass;
            UpdateGrassSettings(grassSettings, target);
            UpdateDiffuseSettings(source, target);
            UpdateBumpSettings(source, target);
            UpdateReflectionSettings(source, target, true);
        }

        private void UpdateCarpet(Material source, EltadorRenderMaterial target)
        {
            // Carpet settings are written into the same height fields as grass.
            var carpetSettings = RhinoKeywords.GetCarpetDefault(source.Name);

            target.MaterialType = MaterialType.Carpet;
            UpdateCarpetSettings(carpetSettings, target);
            UpdateDiffuseSettings(source, target);
            UpdateBumpSettings(source, target);
            UpdateReflectionSettings(source, target, true);
        }

        /// <summary>
        /// Foliage uses the mask texture instead of full transparency, which matches the parse
        /// path's mask-only transparency.
        /// </summary>
        private void UpdateFoliage(Material source, EltadorRenderMaterial target)
        {
            target.MaterialType = MaterialType.Foliage;
            UpdateDiffuseSettings(source, target);
            UpdateBumpSettings(source, target);
            UpdateReflectionSettings(source, target, true);
            UpdateMaskTexture(source, target);
        }

        private void UpdateFrostedGlass(Material source, EltadorRenderMaterial target)
        {
            // Frosted glass has no type of its own. It is marked by IsSolidGlass, and the target's
            // transparency texture is left unchanged.
            target.MaterialType = MaterialType.Default;
            UpdateDiffuseSettings(source, target);
            UpdateBumpSettings(source, target);
            UpdateReflectionSettings(source, target, true);
            UpdateSolidGlassTransparencySettings(source, target);
        }

        private void UpdateMirror(Material source, EltadorRenderMaterial target)
        {
            target.MaterialType = MaterialType.Default;
            UpdateDiffuseSettings(source, target);
            UpdateBumpSettings(source, target);
            // The roughness texture is not updated for mirrors, so the target keeps any roughness
            // texture it already had.
            UpdateReflectionSettings(source, target, false, MaterialKeywordConstants.MirrorReflection);
            UpdateTransparencySettings(source, target);
        }

        /// <summary>
        /// Both the metal keyword family and custom metals are routed here.
        /// </summary>
        private void UpdateMetal(Material source, EltadorRenderMaterial target)
        {
            target.MaterialType = MaterialType.Default;
            UpdateDiffuseSettings(source, target);
            UpdateBumpSettings(source, target);
            // note: eltador actually doesn't use the reflectivity texture.
            UpdateReflectionSettings(source, target, false, MaterialKeywordConstants.MetalReflection);

            UpdateTransparencySettings(source, target);
        }

        private void UpdateClearcoat(Material source, EltadorRenderMaterial target)
        {
            target.MaterialType = MaterialType.Clearcoat;
            UpdateDiffuseSettings(source, target);
            UpdateBumpSettings(source, target);
            // Unlike mirror and metal, clearcoat updates the roughness texture while passing
            // keyword reflection values.
            UpdateReflectionSettings(source, target, true, MaterialKeywordConstants.ClearcoatReflection);
        }

        /// <summary>
        /// The mask texture is written before the emissive values, and the self-illuminated type
        /// uses both.
        /// </summary>
        private void UpdateSelfIlluminated(Material source, EltadorRenderMaterial target)
        {
            target.MaterialType = MaterialType.SelfIlluminated;
            UpdateDiffuseSettings(source, target);
            UpdateBumpSettings(source, target);
            UpdateReflectionSettings(source, target, true);
            UpdateMaskTexture(source, target);
            UpdateIlluminationSetting(source, target);
        }

        private void UpdateDefaultMaterial(Material source, EltadorRenderMaterial target)
        {
            target.MaterialType = MaterialType.Default;
            UpdateDiffuseSettings(source, target);
            UpdateBumpSettings(source, target);
            UpdateReflectionSettings(source, target, true);
            UpdateTransparencySettings(source, target);
        }

        /// <summary>
        /// Metal materials take their colour from the reflection colour, as in ParseAlbedoSettings.
        /// </summary>
        private void UpdateDiffuseSettings(Material source, EltadorRenderMaterial target)
        {
            UpdateDiffuseTexture(source, target);
            target.DiffuseColor = source.IsMetal() ? source.ReflectionColor : source.DiffuseColor;
        }

        /// <summary>
        /// The texture is written without deciding whether it is a normal map or a bump map, and
        /// the kind is left undefined.
        /// </summary>
        private void UpdateBumpSettings(Material source, EltadorRenderMaterial target)
        {
            UpdateBumpTexture(source, target);
            // note: eltador seems to search for the file first to discern between normal and bump
            // eltador also sets the settings with the keyword normap "ns:FlipXY" but ignores the value.
            target.BumpMapType = BumpMapKind.Undefined;
        }

        /// <summary>
        /// Physically based materials ignore the passed reflection settings, so keyword constants
        /// affect only non-PBR materials. For non-PBR materials without settings, metallic is 0
        /// regardless of the native material.
        /// </summary>
        private void UpdateReflectionSettings(Material source, EltadorRenderMaterial target, bool shouldUpdateRoughnessTexture, FullReflectionSettings? reflectionSettings = null)
        {
            if (shouldUpdateRoughnessTexture)
            {
                // When no roughness texture exists, the out value goes to ToTextureSlot, which
                // maps null to the default slot, so the target's roughness texture is cleared
                // instead of kept.
                source.TryGetRoughnessTexture(out var roughnessTexture);
                target.RoughnessTexture = ToTextureSlot(roughnessTexture);
            }

            if (source.IsPhysicallyBased)
            {
                target.Roughness = source.PhysicallyBased.Roughness;
                target.Metallic = source.PhysicallyBased.Metallic;
                target.Specular = source.PhysicallyBased.Specular;
            }
            else
            {
                // The keyword roughness is read through a cast to the plain roughness type; with
                // no settings, the native roughness is used.
                target.Roughness = ((PlainRoughnessSettings?)reflectionSettings?.Roughness)?.Roughness ?? source.GetRoughness();
                target.Metallic = reflectionSettings?.Metallic ?? 0;
                target.Specular = source.GetSpecular();
            }
        }

        /// <summary>
        /// The texture is written first, and then opacity, refraction index and tint are copied
        /// from the native material; the solid-glass flag of an earlier frosted glass is cleared.
        /// </summary>
        private void UpdateTransparencySettings(Material source, EltadorRenderMaterial eltadorRenderMaterial)
        {
            UpdateTransparencyTexture(source, eltadorRenderMaterial);
            eltadorRenderMaterial.Opacity = source.GetOpacity();
            eltadorRenderMaterial.IndexOfRefraction = source.IndexOfRefraction;
            eltadorRenderMaterial.IsSolidGlass = false;
            eltadorRenderMaterial.TintColor = source.GetTintColor();
        }

        /// <summary>
        /// No transparency texture is touched; only the scalar values and the solid-glass flag are
        /// written.
        /// </summary>
        private void UpdateSolidGlassTransparencySettings(Material source, EltadorRenderMaterial eltadorRenderMaterial)
        {
            eltadorRenderMaterial.Opacity = source.GetOpacity();
            eltadorRenderMaterial.IndexOfRefraction = source.IndexOfRefraction;
            eltadorRenderMaterial.IsSolidGlass = true;
            eltadorRenderMaterial.TintColor = source.GetTintColor();
        }

        private void UpdateIlluminationSetting(Material source, EltadorRenderMaterial eltadorRenderMaterial)
        {
            eltadorRenderMaterial.EmissiveColor = source.EmissionColor;
            // The same fixed strength as ParseIlluminationSettings, so both paths agree.
            eltadorRenderMaterial.EmissiveStrength = 5000;
        }

        /// <summary>
        /// When no enabled diffuse texture exists, DiffuseTexture and ImageFade keep their previous
        /// values on the target instead of being reset.
        /// </summary>
        private void UpdateDiffuseTexture(Material source, EltadorRenderMaterial target)
        {
            if (source.TryGetDiffuseTexture(out var texture) && texture.Enabled)
            {
                // The first blend value is stored as image fade, which matches how the parse path
                // reads it.
                texture.GetAlphaBlendValues(out double baseFactor, out _, out _, out _, out _);

                target.DiffuseTexture = ToTextureSlot(texture);
                target.ImageFade = baseFactor;
            }
        }

        /// <summary>
        /// As with the diffuse texture, a missing or disabled bump texture leaves the previous bump
        /// texture and amount in place.
        /// </summary>
        private void UpdateBumpTexture(Material source, EltadorRenderMaterial target)
        {
            if (source.TryGetBumpTexture(out var texture) && texture.Enabled)
            {
                texture.GetAlphaBlendValues(out double baseFactor, out _, out _, out _, out _);

                target.BumpTexture = ToTextureSlot(texture);
                target.BumpAmount = baseFactor;
            }
        }

        /// <summary>
        /// An enabled opacity texture wins. Otherwise the diffuse texture is used only when it is
        /// enabled, its resolved file has an alpha channel and the material's alpha flag is set.
        /// </summary>
        private void UpdateMaskTexture(Material source, EltadorRenderMaterial target)
        {
            if (source.TryGetOpacityTexture(out var opacityTexture))
            {
                var textureSlot = ToTextureSlot(opacityTexture);

                if (opacityTexture.Enabled)
                {
                    target.TransparencyTexture = textureSlot;
                    return;
                }
            }
        
            if (source.TryGetDiffuseTexture(out var diffuseTexture))
            {
                // only use the diffuse alpha texture if the alpha channel has been correctly set in rhino
                var diffuseTextureSlot = ToTextureSlot(diffuseTexture);
                if (diffuseTexture.Enabled && _finderSession.HasAlphaChannel(diffuseTextureSlot.FilePath) && source.AlphaTransparency)
                {
                    target.TransparencyTexture = ToTextureSlot(diffuseTexture);
                }
            }
        }

        /// <summary>
        /// At mask-level opacity, the mask rules, including the diffuse-alpha fallback, decide the
        /// texture. Otherwise only an enabled opacity texture is used.
        /// </summary>
        private void UpdateTransparencyTexture(Material source, EltadorRenderMaterial eltadorRenderMaterial)
        {
            if (MaterialThresholds.IsTransparancyMask(source.GetOpacity()))
            {
                UpdateMaskTexture(source, eltadorRenderMaterial);
                return;
            }

            if (source.TryGetOpacityTexture(out var texture) && texture.Enabled)
            {
                eltadorRenderMaterial.TransparencyTexture = ToTextureSlot(texture);
            }
        }

        /// <summary>
        /// Colour, caustics and waves are always copied. Wind is either converted from the
        /// override's intensity and angle into an X/Y direction or reset to the fallback direction
        /// with the override flag cleared.
        /// </summary>
        private void UpdateWaterSettings(WaterMaterial waterMaterial, EltadorRenderMaterial target)
        {
            target.WaterColor = waterMaterial.WaterColor.ToSolidDrawingColor();
            target.WaterCausticsIntensity = waterMaterial.CausticsIntensity;
            target.WaterWaveHeight = waterMaterial.WaveHeight;
            target.WaterWaveScale = waterMaterial.WaveScale;

            var windSettingsOverrides = waterMaterial.WindSettingsOverrides;
            if (windSettingsOverrides != null)
            {
                target.WaterOverrideWindSettings = true;
                var windDirection = WaterParamsHelper.ConvertWindIntensityAndAngleToDirection(windSettingsOverrides.Intensity, windSettingsOverrides.DirectionAngle);

                target.WaterWindDirectionX = windDirection.x;
                target.WaterWindDirectionY = windDirection.y;
            }
            else
            {
                target.WaterOverrideWindSettings = false;
                target.WaterWindDirectionX = MaterialConstants.WindDirectionFallback.x;
                target.WaterWindDirectionY = MaterialConstants.WindDirectionFallback.y;
            }
        }

        /// <summary>
        /// The render record has no carpet-specific fields, so carpet height and variation use the
        /// grass fields.
        /// </summary>
        private void UpdateCarpetSettings(CarpetSettings carpetSettings, EltadorRenderMaterial target)
        {
            target.GrassHeight = carpetSettings.Height;
            target.GrassHeightVariation = carpetSettings.HeightVariation;
        }

        private void UpdateGrassSettings(GrassSettings grassSettings, EltadorRenderMaterial target)
        {
            target.GrassHeight = grassSettings.Height;
            target.GrassHeightVariation = grassSettings.HeightVariation;
        }

        /// <summary>
        /// Returns the default slot when the texture is null or disabled, when its file name is
        /// empty, or when the finder cannot locate the file.
        /// </summary>
        private EltadorRenderMaterialTextureSlot ToTextureSlot(Texture? texture)
        {
            if (texture == null || !texture.Enabled)
            {
                return EltadorRenderMaterialTextureSlot.Default;
            }

            var filePath = texture.FileName;
            if (string.IsNullOrEmpty(filePath))
            {
                return EltadorRenderMaterialTextureSlot.Default;
            }

            // The path is passed by ref, so the slot stores the path as returned by the finder,
            // which can differ from the name recorded in the material.
            if (!_finderSession.TryFindFile(ref filePath))
            {
                return EltadorRenderMaterialTextureSlot.Default;
            }

            var textureSlot = CreateEltadorRenderMaterialTextureSlot(filePath, texture);

            return textureSlot;
        }

        /// <summary>
        /// Entry point for the parse path; a null texture gives null, which every caller treats as
        /// no texture.
        /// </summary>
        private ImageTexture? FindAndParseImageTexture(Texture? texture)
        {
            if (texture == null)
            {
                return null;
            }

            return FindAndParseImageTextureWithScaling(texture);
        }

        private ImageTexture? FindAndParseImageTextureWithScaling(Texture texture)
        {
            if (texture == null)
            {
                return null;
            }

            var textureSlot = ToTextureSlot(texture);
            // An inactive slot yields no image texture, so an unresolved file makes callers fall
            // back to colour or plain values.
            if (!textureSlot.IsActive)
            {
                return null;
            }

            //ignore .DDS textures because they are not supported by the renderer
            var extension = Path.GetExtension(texture.FileName);
            if (string.Equals(extension, ".dds", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return CreateImageTexture(textureSlot);
        }

        /// <summary>
        /// Copies brightness, inversion, transform, projection type and path from the slot. The
        /// slot source starts as Custom and may later be replaced by ParseTransparencyTexture.
        /// </summary>
        private ImageTexture CreateImageTexture(EltadorRenderMaterialTextureSlot textureSlot)
        {
            var imageTexture = new ImageTexture
            {
                Slot = SlotSource.Custom,
                Brightness = textureSlot.Brightness,
                IsInverted = textureSlot.IsInverted,
                Transformation = new ExplicitTransformation()
                {
                    Transformation = textureSlot.Transform,
                    WorldCoordinateSystemType = textureSlot.WorldCoordinateSystemType
                },
                ImageSource = new FilepathTextureSource
                {
                    Filepath = textureSlot.FilePath
                }
            };
            return imageTexture;
        }

        /// <summary>
        /// Brightness is always 1, inversion is always off, and an explicit transform is always
        /// used. The transform comes from the UVW transform, the projection type and the document
        /// unit.
        /// </summary>
        private EltadorRenderMaterialTextureSlot CreateEltadorRenderMaterialTextureSlot(string filePath, Texture texture)
        {
            var worldCoordinateSystemType = GetWorldCoordinateSystemType(texture);
            var textureTransformation = RhinoUvwConverter.ConvertRhinoUvwToGlm(texture.UvwTransform, worldCoordinateSystemType, _documentUnit);

            var eltadorTextureSlot = new EltadorRenderMaterialTextureSlot()
            {
                Brightness = 1.0,
                IsInverted = false,
                UseExplicitTransformation = true,
                Transform = textureTransformation,
                WorldCoordinateSystemType = worldCoordinateSystemType,
                FilePath = filePath
            };

            return eltadorTextureSlot;
        }

        /// <summary>
        /// Box projection is checked before plain world projection, so a texture flagged as both
        /// gives cuboid coordinates. A null texture, or one with neither flag, gives sphere
        /// coordinates.
        /// </summary>
        private static Cad.Materials.WorldCoordinateSystemType GetWorldCoordinateSystemType(Texture? texture)
        {
            if (texture != null)
            {
                if (texture.WcsBoxProjected)
                {
                    return Cad.Materials.WorldCoordinateSystemType.CuboidCoords;
                }
                else if (texture.WcsProjected)
                {
                    return Cad.Materials.WorldCoordinateSystemType.PlaneCoords;
                }
            }
            return Cad.Materials.WorldCoordinateSystemType.SphereCoords;
        }
    }
}
