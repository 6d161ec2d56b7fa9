/*
 * Converts this plugin's stored render materials into two forms: the renderer's typed CAD material
 * descriptions, and the host application's own physically based render materials.
 * ParseToCadMaterial first upgrades an old material in place through a chain of per-version steps,
 * then dispatches on MaterialType. Each branch assembles albedo, height, reflection, transparency
 * and type-specific sections from shared helpers, and every texture path is resolved through the
 * caller's file finder session. ParseToPhysicallyBased instead creates a new host content and
 * fills its fields and child texture slots, with texture sizes scaled by the document's
 * unit-to-metre factor. The short preview and name helpers read the material without changing it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Eltador.Cad.Materials;
using Eltador.Localization;
using Eltador.Materials;
using Eltador.Materials.Textures;
using Eltador.Rhino.Plugin.FileSystem;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Render;
using Color = System.Drawing.Color;
using Material = Eltador.Cad.Materials.Material;
using Texture = Eltador.Cad.Materials.Texture;
using RhinoTexture = Rhino.DocObjects.Texture;

namespace Eltador.Rhino.Plugin.Materials
{
    /// <summary>
    /// Holds no per-material state, so one instance can convert any number of materials; only the
    /// two injected services are kept.
    /// </summary>
    public partial class EltadorRenderMaterialParser
    {
        /// <summary>
        /// Used only to report a version upgrade during ParseToCadMaterial.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Used only by the physically based conversion to choose between alpha and luminance
        /// masks; the CAD path asks the file finder session instead.
        /// </summary>
        private readonly IAlphaMaskDetector _alphaMaskDetector;

        public EltadorRenderMaterialParser(ILogger logger, IAlphaMaskDetector alphaMaskDetector)
        {
            _logger = logger;
            _alphaMaskDetector = alphaMaskDetector;
        }

        /// <summary>
        /// Water materials show their water colour, and every other type shows its diffuse colour,
        /// so the preview for a water material ignores DiffuseColor entirely.
        /// </summary>
        public MaterialPreview ParseToMaterialPreview(EltadorRenderMaterial renderMaterial)
        {
            return new MaterialPreview
            {
                MaterialType = renderMaterial.MaterialType,
                Color = renderMaterial.MaterialType == MaterialType.Water
                    ? renderMaterial.WaterColor.ToDvec3()
                    : renderMaterial.DiffuseColor.ToDvec3()
            };
        }

        /// <summary>
        /// A null or empty name becomes the localized unnamed label, so every CAD material built
        /// below gets a non-empty name.
        /// </summary>
        public string GetMaterialName(EltadorRenderMaterial renderMaterial)
        {
            return string.IsNullOrEmpty(renderMaterial.Name)
                ? Eltador.Localization.Rhino.RenderMaterial_Unnamed_Name
                : renderMaterial.Name;
        }

        /// <summary>
        /// Mutates the passed material: migration writes upgraded values back into it before
        /// conversion, so an old material comes out of this call already upgraded.
        /// </summary>
        public Material ParseToCadMaterial(EltadorRenderMaterial renderMaterial, IFileFinderSession fileFinderSession)
        {
            // Must run before the dispatch, because migration can change MaterialType, VideoPath
            // and the diffuse slot, which ParseMaterialTypes reads.
            UpdateMaterialWithVersionMigration(renderMaterial);

            return ParseMaterialTypes(renderMaterial, fileFinderSession);
        }

        /// <summary>
        /// Builds a new host physically based material and leaves the source unchanged; textures
        /// are added only for slots whose IsActive is true, while scalar fields are always copied.
        /// </summary>
        public RenderMaterial ParseToPhysicallyBased(EltadorRenderMaterial source)
        {
            // Prefers the owning document and falls back to the associated one; with neither,
            // textures are built with a scaling factor of 1.0.
            var sourceDoc = source.GetDocumentOwner() ?? source.DocumentAssoc;
            // Factor that converts model units to metres, for example 0.001 when the model is in
            // millimetres, passed on to the bitmap texture builders.
            var unitScalingFactor = sourceDoc == null
                ? 1.0
                : RhinoMath.UnitScale(sourceDoc.ModelUnitSystem, UnitSystem.Meters);

            var target = (RenderMaterial) RenderContentType.NewContentFromTypeId(ContentUuids.PhysicallyBasedMaterialType);

            // Copy values
            target.Name = source.Name;

            // Texture
            var diffuseTexture = source.DiffuseTexture;

            // The diffuse texture is tinted with TintColor and blended at ImageFade percent; see
            // ApplyDiffuseTexture.
            if (diffuseTexture.IsActive)
            {
                ApplyDiffuseTexture(source, target, diffuseTexture, source.TintColor, unitScalingFactor);
            }

            // The base colour is set whether or not a diffuse texture exists, so it stays in
            // effect under the texture.
            target.Fields.Set("pbr-base-color", new Color4f(source.DiffuseColor));

            // Transparency
            var transparencyTexture = source.TransparencyTexture;

            // The diffuse slot is passed along because it supplies the transform when the
            // transparency slot has no explicit one.
            if (transparencyTexture.IsActive)
            {
                ApplyTransparencyTexture(source, target, transparencyTexture, diffuseTexture);
            }

            // Height
            var bumpTexture = source.BumpTexture;

            if (bumpTexture.IsActive)
            {
                ApplyBumpTexture(source, target, bumpTexture, diffuseTexture, unitScalingFactor);
            }

            // Emission is written only when the source reports itself emissive; otherwise the
            // target keeps its default emission fields.
            if (source.IsEmissive())
            {
                target.Fields.Set("pbr-emission", new Color4f(source.EmissiveColor));
                // The strength is divided by 1000 for the host multiplier, so a strength of 500
                // becomes 0.5.
                target.Fields.Set("emission-multiplier", source.EmissiveStrength / 1000);
            }

            target.Fields.Set("pbr-opacity", source.Opacity);
            target.Fields.Set("pbr-opacity-ior", source.IndexOfRefraction);

            target.Fields.Set("pbr-metallic", source.Metallic);
            target.Fields.Set("pbr-specular", source.Specular);

            // Roughness
            var roughnessTexture = source.RoughnessTexture;

            // The scalar roughness is written in both branches, so the host has a value whether or
            // not a roughness texture is attached.
            if (roughnessTexture.IsActive)
            {
                target.Fields.Set("pbr-roughness", source.Roughness);
                ApplyRoughnessTexture(roughnessTexture, diffuseTexture, target, unitScalingFactor);
            }
            else
            {
                target.Fields.Set("pbr-roughness", source.Roughness);
            }

            return target;
        }

        /// <summary>
        /// Runs each migration step from the stored version up to version 5 in ascending order. A
        /// version 2 material runs steps 2, 3 and 4, in that order, and then UpdateVersion is
        /// called.
        /// </summary>
        private void UpdateMaterialWithVersionMigration(EltadorRenderMaterial renderMaterial)
        {
            // Materials at version 5 or later are returned untouched and nothing is logged.
            if (renderMaterial.Version >= EltadorRenderMaterial.CurrentVersion)
            {
                return;
            }

            // Each step reads the result of the earlier ones; for example, the self-illumination
            // step checks for MaterialType.Default before step 4 redefines material types.
            for (var version = renderMaterial.Version; version < EltadorRenderMaterial.CurrentVersion; version++)
            {
                VersionMigrationUpdateActions[version](renderMaterial);
            }

            // Logged before UpdateVersion, so the message still shows the stored version as the
            // starting point.
            _logger.LogInformation(
                $"Updating \"{renderMaterial.Name}\" from version {renderMaterial.Version} to {EltadorRenderMaterial.CurrentVersion}.");

            renderMaterial.UpdateVersion();
        }

        /// <summary>
        /// Keyed by the version being upgraded from: the action at key n turns a version n material
        /// into a version n+1 one.
        /// </summary>
        private static readonly Dictionary<int, Action<EltadorRenderMaterial>> VersionMigrationUpdateActions = new()
        {
            { 1, SetOverrideWindSettingsDefault },
            { 2, SetSelfIlluminationType },
            { 3, UpdateVideoProperty },
            { 4, UpdateMaterialTypeDefinition },
        };

        /// <summary>
        /// Materials from version 1 get wind overrides turned on, so ParseWaterMaterial will
        /// compute wind settings for them.
        /// </summary>
        private static void SetOverrideWindSettingsDefault(EltadorRenderMaterial renderMaterial)
        {
            renderMaterial.WaterOverrideWindSettings = true;
        }

        /// <summary>
        /// A default material with a positive emissive strength becomes self-illuminating; a
        /// strength of 0 or an explicit material type leaves it as it is.
        /// </summary>
        private static void SetSelfIlluminationType(EltadorRenderMaterial renderMaterial)
        {
            if (renderMaterial.MaterialType == MaterialType.Default && renderMaterial.EmissiveStrength > 0)
            {
                renderMaterial.MaterialType = MaterialType.SelfIlluminated;
            }
        }

        /// <summary>
        /// Moves a video file that was stored in the diffuse slot into VideoPath, keeping every
        /// other slot setting.
        /// </summary>
        private static void UpdateVideoProperty(EltadorRenderMaterial renderMaterial)
        {
            var diffuseTexture = renderMaterial.DiffuseTexture;
            // The local still refers to the old slot, so its FilePath can be read after the slot
            // has been replaced below.
            if (diffuseTexture.FilePath.IsVideoTextureFile())
            {
                // A fresh slot with an empty path takes the place of the old one, keeping
                // brightness, inversion and transform settings.
                renderMaterial.DiffuseTexture = new EltadorRenderMaterialTextureSlot
                {
                    FilePath = string.Empty,
                    Brightness = diffuseTexture.Brightness,
                    IsInverted = diffuseTexture.IsInverted,
                    UseExplicitTransformation = diffuseTexture.UseExplicitTransformation,
                    Transform = diffuseTexture.Transform,
                    WorldCoordinateSystemType = diffuseTexture.WorldCoordinateSystemType
                };

                renderMaterial.VideoPath = diffuseTexture.FilePath;
            }
        }

        /// <summary>
        /// The type redefinition itself is done by the material's own upgrade method.
        /// </summary>
        private static void UpdateMaterialTypeDefinition(EltadorRenderMaterial renderMaterial)
        {
            renderMaterial.UpgradeMaterialTypeV4ToV5();
        }

        /// <summary>
        /// Dispatches on MaterialType. Default and Clearcoat get full reflection with metallic; the
        /// others get basic reflection. Only Default uses the general transparency parser, Foliage
        /// and SelfIlluminated use the mask parser, which returns null without a texture, and
        /// Glass uses the glass parser. Water is built without textures or height. An unknown type
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private Material ParseMaterialTypes(EltadorRenderMaterial renderMaterial, IFileFinderSession fileFinderSession)
        {
            return renderMaterial.MaterialType switch
            {
                MaterialType.Default => new DefaultMaterial
                {
                    Name = GetMaterialName(renderMaterial),
                    Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                    Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                    Reflection = ParseFullReflectionSettings(renderMaterial, fileFinderSession),
                    Transparency = ParseTransparency(renderMaterial, fileFinderSession),
                },
                MaterialType.Grass => new GrassMaterial()
                {
                    Name = GetMaterialName(renderMaterial),
                    Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                    Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                    Reflection = ParseBasicReflectionSettings(renderMaterial, fileFinderSession),
                    GrassSettings = ParseGrassSettings(renderMaterial)
                },
                MaterialType.Water => ParseWaterMaterial(renderMaterial),
                MaterialType.Foliage => new FoliageMaterial()
                {
                    Name = GetMaterialName(renderMaterial),
                    Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                    Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                    Reflection = ParseBasicReflectionSettings(renderMaterial, fileFinderSession),
                    Transparency = ParseMaskTransparencySettings(renderMaterial, fileFinderSession)
                },
                MaterialType.Clearcoat => new ClearcoatMaterial()
                {
                    Name = GetMaterialName(renderMaterial),
                    Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                    Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                    Reflection = ParseFullReflectionSettings(renderMaterial, fileFinderSession)
                },
                MaterialType.Carpet => new CarpetMaterial()
                {
                    Name = GetMaterialName(renderMaterial),
                    Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                    Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                    Reflection = ParseBasicReflectionSettings(renderMaterial, fileFinderSession),
                    CarpetSettings = ParseCarpetSettings(renderMaterial)
                },
                MaterialType.SelfIlluminated => new SelfIlluminatedMaterial()
                {
                    Name = GetMaterialName(renderMaterial),
                    Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                    Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                    Reflection = ParseBasicReflectionSettings(renderMaterial, fileFinderSession),
                    Transparency = ParseMaskTransparencySettings(renderMaterial, fileFinderSession),
                    Illumination = ParseIlluminationSettings(renderMaterial)
                },
                MaterialType.Glass => new GlassMaterial()
                {
                    Name = GetMaterialName(renderMaterial),
                    Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                    Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                    Reflection = ParseBasicReflectionSettings(renderMaterial, fileFinderSession),
                    Transparency = ParseGlassTransparencySettings(renderMaterial, fileFinderSession),
                },
                _ => throw new ArgumentOutOfRangeException(nameof(renderMaterial),
                    $"Invalid {nameof(renderMaterial.MaterialType)}: {renderMaterial.MaterialType}")
            };
        }

        /// <summary>
        /// Wind settings stay null unless the material overrides them; otherwise the two stored
        /// wind direction values are converted by the helper into an intensity and a normalized
        /// angle.
        /// </summary>
        private WaterMaterial ParseWaterMaterial(EltadorRenderMaterial renderMaterial)
        {
            WindSettings windSettings = null;
            if (renderMaterial.WaterOverrideWindSettings)
            {
                var windDirectionX = renderMaterial.WaterWindDirectionX;
                var windDirectionY = renderMaterial.WaterWindDirectionY;
                var (intensity, normalizedAngle) =
                    WaterParamsHelper.ConvertWindDirectionToIntensityAndNormalizedAngle(windDirectionX,
                        windDirectionY);

                windSettings = new WindSettings
                {
                    DirectionAngle = normalizedAngle,
                    Intensity = intensity
                };
            }

            var waterMaterial = new WaterMaterial
            {
                Name = GetMaterialName(renderMaterial),
                CausticsIntensity = renderMaterial.WaterCausticsIntensity,
                WaterColor = renderMaterial.WaterColor.ToDvec3(),
                WaveHeight = renderMaterial.WaterWaveHeight,
                WaveScale = renderMaterial.WaterWaveScale,
                WindSettingsOverrides = windSettings
            };

            return waterMaterial;
        }

        /// <summary>
        /// The video path takes priority over the diffuse image, and a plain colour is used only
        /// when neither is present.
        /// </summary>
        private AlbedoSettings ParseAlbedoSettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            // Fades that count as a coloured albedo texture keep both the diffuse colour and the
            // fade value; otherwise only the texture and tint are kept.
            TextureAlbedoSettings ParseTextureAlbedoSettings(Texture texture)
            {
                return renderMaterial.ImageFade.IsColoredAlbedoTexture()
                    ? new ColoredTextureAlbedoSettings
                    {
                        Texture = texture,
                        ImageFade = renderMaterial.ImageFade,
                        Color = renderMaterial.DiffuseColor.ToDvec3(),
                        TintColor = renderMaterial.TintColor.ToDvec3()
                    }
                    : new TextureAlbedoSettings
                    {
                        Texture = texture,
                        TintColor = renderMaterial.TintColor.ToDvec3()
                    };
            }

            var diffuseTexture = renderMaterial.DiffuseTexture;
            // When a video is set, the diffuse slot only supplies an optional thumbnail and its
            // texture settings; see ParseVideoTexture.
            if (!string.IsNullOrEmpty(renderMaterial.VideoPath))
            {
                return ParseTextureAlbedoSettings(ParseVideoTexture(diffuseTexture, fileFinderSession,
                    renderMaterial.VideoPath));
            }

            if (diffuseTexture.IsActive)
            {
                // The albedo flag makes the image use the slot's explicit transform even when
                // UseExplicitTransformation is false.
                return ParseTextureAlbedoSettings(ParseImageTexture(diffuseTexture, fileFinderSession, true));
            }

            return new ColorAlbedoSettings
            {
                Color = renderMaterial.DiffuseColor.ToDvec3(),
            };
        }

        /// <summary>
        /// Returns null when the bump slot is inactive. Otherwise one texture is chosen by
        /// BumpMapType: Bump and Displacement take BumpAmount, Normal takes NormalMapIntensity,
        /// Undefined stores BumpAmount as Height, and any other value throws.
        /// </summary>
        private HeightSettings ParseHeightSettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            var bumpTexture = renderMaterial.BumpTexture;
            if (!bumpTexture.IsActive)
            {
                return null;
            }

            var texture = ParseImageTexture(bumpTexture, fileFinderSession);

            return renderMaterial.BumpMapType switch
            {
                BumpMapKind.Bump => new BumpHeightSettings
                {
                    Amount = renderMaterial.BumpAmount,
                    BumpTexture = texture
                },
                BumpMapKind.Normal => new NormalHeightSettings
                {
                    Intensity = renderMaterial.NormalMapIntensity,
                    NormalTexture = texture
                },
                BumpMapKind.Displacement => new DisplacementHeightSettings
                {
                    Amount = renderMaterial.BumpAmount,
                    DisplacementTexture = texture
                },
                BumpMapKind.Undefined => new UnspecifiedHeightSettings
                {
                    Height = renderMaterial.BumpAmount,
                    Texture = texture
                },
                _ => throw new ArgumentOutOfRangeException(nameof(renderMaterial),
                    $"Invalid {nameof(renderMaterial.BumpMapType)}: {renderMaterial.BumpMapType}")
            };
        }

        /// <summary>
        /// Full reflection adds Metallic to the specular and roughness that basic reflection
        /// carries.
        /// </summary>
        private FullReflectionSettings ParseFullReflectionSettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            return new FullReflectionSettings
            {
                Metallic = renderMaterial.Metallic,
                Specular = renderMaterial.Specular,
                Roughness = ParseRoughnessSettings(renderMaterial, fileFinderSession),
            };
        }

        private BasicReflectionSettings ParseBasicReflectionSettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            return new BasicReflectionSettings
            {
                Specular = renderMaterial.Specular,
                Roughness = ParseRoughnessSettings(renderMaterial, fileFinderSession),
            };
        }

        /// <summary>
        /// With an active roughness texture, the scalar roughness is kept as the fallback next to
        /// the texture; otherwise it is used alone.
        /// </summary>
        private RoughnessSettings ParseRoughnessSettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            var roughnessTexture = renderMaterial.RoughnessTexture;
            if (roughnessTexture.IsActive)
            {
                return new TextureRoughnessSettings
                {
                    RoughnessTexture = ParseImageTexture(roughnessTexture, fileFinderSession),
                    RoughnessFallback = renderMaterial.Roughness
                };
            }

            return new PlainRoughnessSettings
            {
                Roughness = renderMaterial.Roughness
            };
        }

        /// <summary>
        /// Returns null when the transparency slot is inactive, so Foliage and SelfIlluminated
        /// materials then have no transparency section.
        /// </summary>
        private MaskTextureTransparencySettings ParseMaskTransparencySettings(
            EltadorRenderMaterial renderMaterial, IFileFinderSession fileFinderSession)
        {
            var transparencyTexture = renderMaterial.TransparencyTexture;
            if (!transparencyTexture.IsActive)
            {
                return null;
            }

            var imageTexture = ParseImageTexture(transparencyTexture, fileFinderSession);
            // ParseImageTexture always sets a FilepathTextureSource, so this branch runs whenever
            // a texture was parsed.
            if (imageTexture.ImageSource is FilepathTextureSource filepathImageSource)
            {
                // Files with an alpha channel are masked by alpha; all others are masked by
                // luminance.
                var slot = fileFinderSession.HasAlphaChannel(filepathImageSource.Filepath)
                    ? SlotSource.Alpha
                    : SlotSource.Luminance;
                imageTexture.Slot = slot;
            }

            return new MaskTextureTransparencySettings
            {
                MaskTexture = imageTexture
            };
        }

        /// <summary>
        /// Without a texture, solid glass gives frosted glass settings and anything else gives
        /// alpha settings, both carrying opacity, refractive index and tint. With a texture, the
        /// opacity decides between a mask texture and a full transparency texture.
        /// </summary>
        private TransparencySettings ParseTransparency(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            var transparencyTexture = renderMaterial.TransparencyTexture;
            if (!transparencyTexture.IsActive)
            {
                if (renderMaterial.IsSolidGlass)
                {
                    return new FrostedGlassTransparencySettings
                    {
                        Opacity = renderMaterial.Opacity,
                        RefractiveIndex = renderMaterial.IndexOfRefraction,
                        TintColor = renderMaterial.TintColor.ToDvec3()
                    };
                }

                return new AlphaTransparencySettings
                {
                    Opacity = renderMaterial.Opacity,
                    RefractiveIndex = renderMaterial.IndexOfRefraction,
                    TintColor = renderMaterial.TintColor.ToDvec3()
                };
            }

            var imageTexture = ParseImageTexture(transparencyTexture, fileFinderSession);
            if (imageTexture.ImageSource is FilepathTextureSource filepathImageSource)
            {
                var slot = fileFinderSession.HasAlphaChannel(filepathImageSource.Filepath)
                    ? SlotSource.Alpha
                    : SlotSource.Luminance;
                imageTexture.Slot = slot;
            }

            // A mask keeps only the texture; the opacity, tint and refractive index are dropped in
            // that case.
            if (renderMaterial.Opacity.IsTransparancyMask())
            {
                return new MaskTextureTransparencySettings
                {
                    MaskTexture = imageTexture
                };
            }

            return new TransparencyTextureTransparencySettings
            {
                Opacity = renderMaterial.Opacity,
                TintColor = renderMaterial.TintColor.ToDvec3(),
                RefractiveIndex = renderMaterial.IndexOfRefraction,
                TransparencyTexture = imageTexture
            };
        }

        /// <summary>
        /// Same as ParseTransparency, except that a textured glass material always gets full
        /// transparency texture settings and never a mask.
        /// </summary>
        private AlphaTransparencySettings ParseGlassTransparencySettings(
            EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            var transparencyTexture = renderMaterial.TransparencyTexture;
            if (!transparencyTexture.IsActive)
            {
                if (renderMaterial.IsSolidGlass)
                {
                    return new FrostedGlassTransparencySettings
                    {
                        Opacity = renderMaterial.Opacity,
                        RefractiveIndex = renderMaterial.IndexOfRefraction,
                        TintColor = renderMaterial.TintColor.ToDvec3()
                    };
                }

                return new AlphaTransparencySettings
                {
                    Opacity = renderMaterial.Opacity,
                    RefractiveIndex = renderMaterial.IndexOfRefraction,
                    TintColor = renderMaterial.TintColor.ToDvec3()
                };
            }

            var imageTexture = ParseImageTexture(transparencyTexture, fileFinderSession);
            if (imageTexture.ImageSource is FilepathTextureSource filepathImageSource)
            {
                var slot = fileFinderSession.HasAlphaChannel(filepathImageSource.Filepath)
                    ? SlotSource.Alpha
                    : SlotSource.Luminance;
                imageTexture.Slot = slot;
            }

            return new TransparencyTextureTransparencySettings
            {
                Opacity = renderMaterial.Opacity,
                TintColor = renderMaterial.TintColor.ToDvec3(),
                RefractiveIndex = renderMaterial.IndexOfRefraction,
                TransparencyTexture = imageTexture
            };
        }

        private IlluminationSettings ParseIlluminationSettings(EltadorRenderMaterial renderMaterial)
        {
            return new IlluminationSettings
            {
                Color = renderMaterial.EmissiveColor.ToDvec3(),
                Strength = renderMaterial.EmissiveStrength
            };
        }

        /// <summary>
        /// Carpet reads the same GrassHeight and GrassHeightVariation fields as grass.
        /// </summary>
        private CarpetSettings ParseCarpetSettings(EltadorRenderMaterial renderMaterial)
        {
            return new CarpetSettings
            {
                Height = renderMaterial.GrassHeight,
                HeightVariation = renderMaterial.GrassHeightVariation
            };
        }

        private GrassSettings ParseGrassSettings(EltadorRenderMaterial renderMaterial)
        {
            return new GrassSettings
            {
                Height = renderMaterial.GrassHeight,
                HeightVariation = renderMaterial.GrassHeightVariation
            };
        }

        /// <summary>
        /// The thumbnail is taken from the slot's own file only when the slot is active, and is
        /// null otherwise. The video path is used as given, without a lookup through the session,
        /// and the explicit transform is always applied.
        /// </summary>
        private VideoTexture ParseVideoTexture(EltadorRenderMaterialTextureSlot slot,
            IFileFinderSession fileFinderSession, string videoPath)
        {
            var thumbnailPath = slot.IsActive
                ? new FilepathTextureSource
                {
                    Filepath = fileFinderSession.FindEmbeddedFile(slot.FilePath)
                }
                : null;
            var texture = new VideoTexture
            {
                VideoSource = new FilepathTextureSource
                {
                    Filepath = videoPath,
                },
                ThumbnailSource = thumbnailPath,
                Brightness = slot.Brightness,
                IsInverted = slot.IsInverted,
                Transformation = CreateExplicitTransformation(slot)
            };
            return texture;
        }

        /// <summary>
        /// Every image path goes through FindEmbeddedFile, so the texture stores the resolved path
        /// rather than the slot's raw FilePath.
        /// </summary>
        private ImageTexture ParseImageTexture(EltadorRenderMaterialTextureSlot slot, IFileFinderSession fileFinderSession, bool isAlbedo = false)
        {
            var texture = new ImageTexture
            {
                ImageSource = new FilepathTextureSource
                {
                    Filepath = fileFinderSession.FindEmbeddedFile(slot.FilePath),
                },
                Brightness = slot.Brightness,
                IsInverted = slot.IsInverted,
                Transformation = ExplicitOrImplicit(slot, isAlbedo)
            };

            return texture;
        }

        /// <summary>
        /// Albedo textures always use the slot's explicit transform; other textures use it only
        /// when UseExplicitTransformation is set, and otherwise an implicit transformation.
        /// </summary>
        private Transformation ExplicitOrImplicit(EltadorRenderMaterialTextureSlot slot, bool isAlbedo)
        {
            if (isAlbedo)
            {
                return CreateExplicitTransformation(slot);
            }

            if (!slot.UseExplicitTransformation)
            {
                return new ImplicitTransformation();
            }

            return CreateExplicitTransformation(slot);
        }

        /// <summary>
        /// Disables the given texture and clears its file name in place, returning the same
        /// instance; null input gives null.
        /// </summary>
        private static RhinoTexture GetFallbackTexture(RhinoTexture originalTexture)
        {
            if (originalTexture != null)
            {
                originalTexture.Enabled = false;
                originalTexture.FileName = null;
                return originalTexture;
            }

            return null;
        }

        /// <summary>
        /// Sets the first alpha blend value to the given amount and the other four to 1.0, then
        /// switches the texture to blend mode.
        /// </summary>
        private static void SetAlphaBlend(RhinoTexture nativeTexture, double alphaBlendAmount)
        {
            nativeTexture.SetAlphaBlendValues(alphaBlendAmount, 1.0, 1.0, 1.0, 1.0);
            nativeTexture.TextureCombineMode = TextureCombineMode.Blend;
        }

        private static ExplicitTransformation CreateExplicitTransformation(
            EltadorRenderMaterialTextureSlot slot)
        {
            return new ExplicitTransformation
            {
                Transformation = slot.Transform,
                WorldCoordinateSystemType = slot.WorldCoordinateSystemType,
            };
        }

        /// <summary>
        /// Uses the identity matrix when the slot has no explicit transform, unlike the bump,
        /// transparency and roughness slots, which borrow the diffuse transform. The bitmap is
        /// wrapped in a tint texture, and ImageFade is scaled to the slot amount, for example 0.4
        /// becomes 40.
        /// </summary>
        private void ApplyDiffuseTexture(
            EltadorRenderMaterial source,
            RenderMaterial target,
            EltadorRenderMaterialTextureSlot diffuseTexture,
            Color tintColor,
            double unitScalingFactor)
        {
            var transformationMatrix =
                diffuseTexture.UseExplicitTransformation ? diffuseTexture.Transform : dmat3.Identity;

            var diffuseRenderTexture = RenderTextureCreator.CreateTintedTexture(
                RenderTextureCreator.CreateBitmapTexture(diffuseTexture, transformationMatrix, unitScalingFactor),
                tintColor);
            var diffuseMapName = target.TextureChildSlotName(RenderMaterial.StandardChildSlots.Diffuse);
            SetTexture(target, diffuseMapName, diffuseRenderTexture, source.ImageFade * 100);
        }

        private void ApplyBumpTexture(
            EltadorRenderMaterial source,
            RenderMaterial target,
            EltadorRenderMaterialTextureSlot bumpTexture,
            EltadorRenderMaterialTextureSlot diffuseTexture,
            double unitScalingFactor)
        {
            // Without its own explicit transform, the bump slot takes the diffuse slot's
            // Transform, whether or not the diffuse slot itself is explicit.
            var transformationMatrix = bumpTexture.UseExplicitTransformation
                ? bumpTexture.Transform
                : diffuseTexture.Transform;

            var bumpRenderTexture =
                RenderTextureCreator.CreateBitmapTexture(bumpTexture, transformationMatrix, unitScalingFactor);
            var bumpMapName = target.TextureChildSlotName(RenderMaterial.StandardChildSlots.Bump);
            // BumpAmount is scaled the same way as the fade, so 0.25 becomes an amount of 25.
            SetTexture(target, bumpMapName, bumpRenderTexture, source.BumpAmount * 100);
        }

        private void ApplyTransparencyTexture(
            EltadorRenderMaterial source,
            RenderMaterial target,
            EltadorRenderMaterialTextureSlot transparencyTexture,
            EltadorRenderMaterialTextureSlot diffuseTexture)
        {
            // Checks the slot's raw FilePath rather than a path resolved by a file finder session.
            var maskType = _alphaMaskDetector.HasAlphaChannel(
                new FilepathTextureSource {Filepath = transparencyTexture.FilePath})
                ? "alpha"
                : "luminance";

            var transformationMatrix = transparencyTexture.UseExplicitTransformation
                ? transparencyTexture.Transform
                : diffuseTexture.Transform;

            var transparencyRenderTexture =
                RenderTextureCreator.CreateMaskTexture(transparencyTexture, transformationMatrix, maskType);

            // Sources that report themselves as transparent put the mask in the physically based
            // alpha slot; others use the transparency slot. Both are set at full amount.
            if (source.IsTransparent())
            {
                var alphaMapName = target.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrAlpha);
                SetTexture(target, alphaMapName, transparencyRenderTexture, 100);
            }
            else
            {
                var transparencyMapName = target.TextureChildSlotName(RenderMaterial.StandardChildSlots.Transparency);
                SetTexture(target, transparencyMapName, transparencyRenderTexture, 100);
            }
        }

        /// <summary>
        /// Transform choice follows the bump rule: the roughness slot's own explicit transform, or
        /// else the diffuse slot's Transform.
        /// </summary>
        private static void ApplyRoughnessTexture(EltadorRenderMaterialTextureSlot roughnessTexture,
            EltadorRenderMaterialTextureSlot diffuseTexture, RenderMaterial target, double unitScalingFactor)
        {
            var transformationMatrix = roughnessTexture.UseExplicitTransformation
                ? roughnessTexture.Transform
                : diffuseTexture.Transform;

            var roughnessRenderTexture =
                RenderTextureCreator.CreateBitmapTexture(roughnessTexture, transformationMatrix, unitScalingFactor);
            var roughnessMapName = target.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrRoughness);
            SetTexture(target, roughnessMapName, roughnessRenderTexture, 100);
        }

        /// <summary>
        /// Attaches the texture as a child in the named slot, turns the slot on and sets its
        /// amount. The ChangeContexts.Ignore context is passed for the on-flag and amount changes.
        /// </summary>
        private static void SetTexture(RenderMaterial renderMaterial, string slotName, RenderTexture texture, double amount)
        {
            renderMaterial.SetChild(texture, slotName);
            renderMaterial.SetChildSlotOn(slotName, true, RenderContent.ChangeContexts.Ignore);
            renderMaterial.SetChildSlotAmount(slotName, amount, RenderContent.ChangeContexts.Ignore);
        }
    }
}
