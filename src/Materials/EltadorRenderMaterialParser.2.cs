using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eltador.Cad.Materials;
using Eltador.Core.Session;
using Eltador.Materials.Textures;
using Eltador.Rhino.Plugin.Base;
using Eltador.Rhino.Plugin.Base.MaterialManagement;
using Eltador.Rhino.Plugin.Base.MaterialManagement.Simulation;
using Eltador.Materials;
using G3 = GlmSharp;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Calculator = Eltador.Materials.Calculator;
using CadMaterial = Eltador.Cad.Materials.Material;
using CadTexture = Eltador.Cad.Materials.Texture;
using Material = Rhino.DocObjects.Material;
using MaterialExtensions = Eltador.Materials.MaterialExtensions;
using MaterialPreview = Eltador.Cad.Materials.MaterialPreview;
using MaterialType = Eltador.Cad.Materials.MaterialType;
using RenderMaterial = Rhino.Render.RenderMaterial;
using Texture = Rhino.DocObjects.Texture;

namespace Eltador.Rhino.Plugin.Materials
{
    public class EltadorRenderMaterialParser
    {
        private readonly ILogger _logger;
        private readonly IAlphaMaskDetector _alphaMaskDetector;

        private static readonly Dictionary<int, Action<EltadorRenderMaterial>> VersionMigrationUpdateActions =
            new Dictionary<int, Action<EltadorRenderMaterial>>
            {
                {1, SetOverrideWindSettingsDefault},
                {2, SetSelfIlluminationType},
                {3, UpdateVideoProperty}
            };

        private const string MultiplyTextureTypeId = "95bf2b4a-c79b-48e8-97d0-2584f2e8e52b";

        public EltadorRenderMaterialParser(ILogger logger, IAlphaMaskDetector alphaMaskDetector)
        {
            _logger = logger;
            _alphaMaskDetector = alphaMaskDetector;
        }

        public MaterialPreview ParseToMaterialPreview(EltadorRenderMaterial renderMaterial)
        {
            var materialType = renderMaterial.MaterialType
                .ToMaterialType();
            var color = renderMaterial.MaterialType == EltadorMaterialType.Water
                ? renderMaterial.WaterColor
                    .ToDvec3()
                : renderMaterial.DiffuseColor
                    .ToDvec3();

            var materialPreview = new MaterialPreview
            {
                MaterialType = materialType,
                Color = color
            };

            return materialPreview;
        }

        public string GetMaterialName(EltadorRenderMaterial renderMaterial)
        {
            return string.IsNullOrEmpty(renderMaterial.Name)
                ? Localization.Rhino.RenderMaterial_Unnamed_Name
                : renderMaterial.Name;
        }


        public CadMaterial ParseToCadMaterial(EltadorRenderMaterial renderMaterial, IFileFinderSession fileFinderSession)
        {
            UpdateMaterialWithVersionMigration(renderMaterial);

            return ParseMaterialTypes(renderMaterial, fileFinderSession);
        }

        private void UpdateMaterialWithVersionMigration(EltadorRenderMaterial renderMaterial)
        {
            var latestMaterialVersion = 4;

            if (renderMaterial.Version >= latestMaterialVersion)
            {
                return;
            }

            for (var version = renderMaterial.Version; version < latestMaterialVersion; version++)
            {
                VersionMigrationUpdateActions[version].Invoke(renderMaterial);
            }

            _logger.LogInformation(
                $"Updating \"{renderMaterial.Name}\" from version {renderMaterial.Version} to {latestMaterialVersion}.");

            renderMaterial.UpdateVersion();
        }

        private static void SetOverrideWindSettingsDefault(EltadorRenderMaterial renderMaterial)
        {
            renderMaterial.WaterOverrideWindSettings = true;
        }

        private static void SetSelfIlluminationType(EltadorRenderMaterial renderMaterial)
        {
            if (renderMaterial.MaterialType != EltadorMaterialType.NotSpecified ||
                renderMaterial.EmissiveStrength <= 0)
            {
                return;
            }

            renderMaterial.MaterialType = EltadorMaterialType.SelfIlluminated;
        }

        private static void UpdateVideoProperty(EltadorRenderMaterial renderMaterial)
        {
            var currentDiffuseTexture = renderMaterial.DiffuseTexture;

            if (!currentDiffuseTexture.FilePath.IsVideoTextureFile())
            {
                return;
            }

            renderMaterial.DiffuseTexture = new EltadorRenderMaterialTextureSlot
            {
                FilePath = string.Empty,
                Brightness = currentDiffuseTexture.Brightness,
                IsInverted = currentDiffuseTexture.IsInverted,
                UseExplicitTransformation = currentDiffuseTexture.UseExplicitTransformation,
                Transform = currentDiffuseTexture.Transform
            };

            renderMaterial.VideoPath = currentDiffuseTexture.FilePath;
        }

        private CadMaterial ParseMaterialTypes(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            switch (renderMaterial.MaterialType)
            {
                case EltadorMaterialType.NotSpecified:
                    return new DefaultMaterial
                    {
                        Name = GetMaterialName(renderMaterial),
                        Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                        Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                        Reflection = ParseFullReflectionSettings(renderMaterial, fileFinderSession),
                        Transparency = ParseTransparency(renderMaterial, fileFinderSession)
                    };
                case EltadorMaterialType.Grass:
                    return new GrassMaterial
                    {
                        Name = GetMaterialName(renderMaterial),
                        Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                        Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                        Reflection = ParseBasicReflectionSettings(renderMaterial, fileFinderSession),
                        Straw = ParseStrawSettings(renderMaterial)
                    };
                case EltadorMaterialType.Water:
                    return ParseWaterMaterial(renderMaterial);
                case EltadorMaterialType.Foliage:
                    return new FoliageMaterial
                    {
                        Name = GetMaterialName(renderMaterial),
                        Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                        Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                        Reflection = ParseBasicReflectionSettings(renderMaterial, fileFinderSession),
                        Transparency = ParseMaskTransparencySettings(renderMaterial, fileFinderSession)
                    };
                case EltadorMaterialType.Clearcoat:
                    return new ClearcoatMaterial
                    {
                        Name = GetMaterialName(renderMaterial),
                        Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                        Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                        Reflection = ParseFullReflectionSettings(renderMaterial, fileFinderSession)
                    };
                case EltadorMaterialType.Carpet:
                    return new CarpetMaterial
                    {
                        Name = GetMaterialName(renderMaterial),
                        Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                        Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                        Reflection = ParseBasicReflectionSettings(renderMaterial, fileFinderSession),
                        Straw = ParseStrawSettings(renderMaterial)
                    };
                case EltadorMaterialType.SelfIlluminated:
                    return new SelfIlluminatedMaterial
                    {
                        Name = GetMaterialName(renderMaterial),
                        Albedo = ParseAlbedoSettings(renderMaterial, fileFinderSession),
                        Height = ParseHeightSettings(renderMaterial, fileFinderSession),
                        Reflection = ParseBasicReflectionSettings(renderMaterial, fileFinderSession),
                        Transparency = ParseMaskTransparencySettings(renderMaterial, fileFinderSession),
                        Illumination = ParseIlluminationSettings(renderMaterial)
                    };
                default:
                    throw new ArgumentOutOfRangeException(nameof(renderMaterial),
                        $"Invalid {nameof(renderMaterial.MaterialType)}: {renderMaterial.MaterialType}");
            }
        }

        private WaterMaterial ParseWaterMaterial(EltadorRenderMaterial renderMaterial)
        {
            WindSettings windSettingsOverride = null;

            if (renderMaterial.WaterOverrideWindSettings)
            {
                var windDirectionX = renderMaterial.WaterWindDirectionX;
                var windDirectionY = renderMaterial.WaterWindDirectionY;

                var (intensity, directionAngle) =
                    WaterParamsHelper.ConvertWindDirectionToIntensityAndNormalizedAngle(windDirectionX, windDirectionY);

                windSettingsOverride = new WindSettings
                {
                    Intensity = intensity,
                    DirectionAngle = directionAngle
                };
            }

            return new WaterMaterial
            {
                Name = GetMaterialName(renderMaterial),
                CausticsIntensity = renderMaterial.WaterCausticsIntensity,
                WaterColor = renderMaterial.WaterColor
                    .ToDvec3(),
                WaveHeight = renderMaterial.WaterWaveHeight,
                WaveScale = renderMaterial.WaterWaveScale,
                WindSettingsOverrides = windSettingsOverride
            };
        }

        private AlbedoSettings ParseAlbedoSettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            TextureAlbedoSettings ParseTextureAlbedoSettings(CadTexture texture)
            {
                if (MaterialThresholds.IsColoredAlbedoTexture(renderMaterial.ImageFade))
                {
                    return new ColoredTextureAlbedoSettings
                    {
                        Texture = texture,
                        ImageFade = renderMaterial.ImageFade,
                        Color = renderMaterial
                            .DiffuseColor
                            .ToDvec3(),
                        TintColor = renderMaterial
                            .TintColor
                            .ToDvec3()
                    };
                }

                return new TextureAlbedoSettings
                {
                    Texture = texture,
                    TintColor = renderMaterial
                        .TintColor
                        .ToDvec3()
                };
            }

            var diffuseTexture = renderMaterial.DiffuseTexture;

            if (!string.IsNullOrEmpty(renderMaterial.VideoPath))
            {
                return ParseTextureAlbedoSettings(
                    ParseVideoTexture(diffuseTexture, fileFinderSession, renderMaterial.VideoPath));
            }

            if (diffuseTexture.IsActive)
            {
                return ParseTextureAlbedoSettings(ParseImageTexture(diffuseTexture, fileFinderSession, true));
            }

            return new ColorAlbedoSettings
            {
                Color = renderMaterial
                    .DiffuseColor
                    .ToDvec3()
            };
        }

        private HeightSettings ParseHeightSettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            var bumpTexture = renderMaterial.BumpTexture;

            if (!bumpTexture.IsActive)
            {
                return null;
            }

            var imageTexture = ParseImageTexture(bumpTexture, fileFinderSession);

            switch (renderMaterial.BumpMapType)
            {
                case BumpMapKind.Bump:
                    return new BumpHeightSettings
                    {
                        Amount = renderMaterial.BumpAmount,
                        BumpTexture = imageTexture
                    };
                case BumpMapKind.Normal:
                    return new NormalHeightSettings
                    {
                        Intensity = renderMaterial.NormalMapIntensity,
                        NormalTexture = imageTexture
                    };
                case BumpMapKind.Displacement:
                    return new DisplacementHeightSettings
                    {
                        Amount = renderMaterial.BumpAmount,
                        DisplacementTexture = imageTexture
                    };
                case BumpMapKind.Undefined:
                    return new UnspecifiedHeightSettings
                    {
                        Height = renderMaterial.BumpAmount,
                        Texture = imageTexture
                    };
                default:
                    throw new ArgumentOutOfRangeException(nameof(renderMaterial),
                        $"Invalid {nameof(renderMaterial.BumpMapType)}: {renderMaterial.BumpMapType}");
            }
        }

        private FullReflectionSettings ParseFullReflectionSettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            return new FullReflectionSettings
            {
                Metallic = renderMaterial.Metallic,
                Specular = renderMaterial.Specular,
                Roughness = ParseRoughnessSettings(renderMaterial, fileFinderSession)
            };
        }

        private BasicReflectionSettings ParseBasicReflectionSettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            return new BasicReflectionSettings
            {
                Specular = renderMaterial.Specular,
                Roughness = ParseRoughnessSettings(renderMaterial, fileFinderSession)
            };
        }

        private RoughnessSettings ParseRoughnessSettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            var roughnessTexture = renderMaterial.RoughnessTexture;

            if (roughnessTexture.IsActive)
            {
                return new TextureRoughnessSettings
                {
                    RoughnessTexture = ParseImageTexture(roughnessTexture, fileFinderSession)
                };
            }

            return new PlainRoughnessSettings
            {
                Roughness = renderMaterial.Roughness
            };
        }

        private MaskTextureTransparencySettings ParseMaskTransparencySettings(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            var maskTexture = renderMaterial.TransparencyTexture;

            if (!maskTexture.IsActive)
            {
                return null;
            }

            var texture = ParseImageTexture(maskTexture, fileFinderSession);

            if (texture.ImageSource is FilepathTextureSource fileSource)
            {
                texture.Slot = fileFinderSession.HasAlphaChannel(fileSource.Filepath)
                    ? SlotSource.AlphaComponent
                    : SlotSource.RedComponent;
            }

            return new MaskTextureTransparencySettings
            {
                MaskTexture = texture
            };
        }

        private TransparencySettings ParseTransparency(EltadorRenderMaterial renderMaterial,
            IFileFinderSession fileFinderSession)
        {
            var transparencyTexture = renderMaterial.TransparencyTexture;

            if (!transparencyTexture.IsActive)
            {
                return renderMaterial.IsSolidGlass
                    ? (TransparencySettings)new FrostedGlassTransparencySettings
                    {
                        Opacity = renderMaterial.Opacity,
                        RefractiveIndex = renderMaterial.IndexOfRefraction,
                        TintColor = renderMaterial.TintColor.ToDvec3()
                    }
                    : new AlphaTransparencySettings
                    {
                        Opacity = renderMaterial.Opacity,
                        RefractiveIndex = renderMaterial.IndexOfRefraction,
                        TintColor = renderMaterial.TintColor.ToDvec3()
                    };
            }

            var texture = ParseImageTexture(transparencyTexture, fileFinderSession);

            if (texture.ImageSource is FilepathTextureSource fileSource)
            {
                texture.Slot = fileFinderSession.HasAlphaChannel(fileSource.Filepath)
                    ? SlotSource.AlphaComponent
                    : SlotSource.RedComponent;
            }

            if (MaterialThresholds.IsTransparancyMask(renderMaterial.Opacity))
            {
                return new MaskTextureTransparencySettings
                {
                    MaskTexture = texture
                };
            }

            return new TransparencyTextureTransparencySettings
            {
                Opacity = renderMaterial.Opacity,
                TintColor = renderMaterial.TintColor.ToDvec3(),
                RefractiveIndex = renderMaterial.IndexOfRefraction,
                TransparencyTexture = texture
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

        private StrawSettings ParseStrawSettings(EltadorRenderMaterial renderMaterial)
        {
            return new StrawSettings
            {
                Height = renderMaterial.GrassHeight,
                HeightVariation = renderMaterial.GrassHeightVariation
            };
        }

        private VideoTexture ParseVideoTexture(EltadorRenderMaterialTextureSlot slot,
            IFileFinderSession fileFinderSession, string videoPath)
        {
            var thumbnailSource = slot.IsActive
                ? new FilepathTextureSource {Filepath = fileFinderSession.FindEmbeddedFile(slot.FilePath)}
                : null;

            return new VideoTexture
            {
                VideoSource = new FilepathTextureSource {Filepath = videoPath},
                ThumbnailSource = thumbnailSource,
                Brightness = slot.Brightness,
                IsInverted = slot.IsInverted,
                Transformation = slot.Transform
            };
        }

        private ImageTexture ParseImageTexture(EltadorRenderMaterialTextureSlot slot,
            IFileFinderSession fileFinderSession, bool isAlbedo = false)
        {
            return new ImageTexture
            {
                ImageSource = new FilepathTextureSource
                {
                    Filepath = fileFinderSession.FindEmbeddedFile(slot.FilePath)
                },
                Brightness = slot.Brightness,
                IsInverted = slot.IsInverted,
                Transformation = ExplicitOrImplicit(slot, isAlbedo)
            };
        }

        private Transformation ExplicitOrImplicit(EltadorRenderMaterialTextureSlot slot, bool isAlbedo)
        {
            // Albedo texture can always have an explicit transformation
            if (isAlbedo)
            {
                return slot.Transform;
            }

            if (!slot.UseExplicitTransformation)
            {
                return new ImplicitTransformation();
            }

            return slot.Transform;
        }

        /// <summary>
        ///     Updates a simulated Rhino material in case an Eltador material gets edited.
        /// </summary>
        /// <param name="source">Eltador material from which to read the desired values.</param>
        /// <param name="target">Simulated Rhino material which should be updated.</param>
        public void UpdateNativeMaterial(EltadorRenderMaterial source, Material target)
        {
            target.Name = source.Name;

            target.DiffuseColor = source.DiffuseColor;
            target.ReflectionColor = source.TintColor;
            target.AmbientColor = Color.Black;
            target.SpecularColor = Color.White;
            target.Transparency = 1 - source.Opacity;
            target.TransparentColor = source.Opacity < 1 ? source.TintColor : Color.White;
            target.EmissionColor = source.EmissiveStrength > 0 ? source.EmissiveColor : Color.Black;
            target.Reflectivity = MaterialThresholds.IsTransparancyMask(source.Opacity)
                ? (4 * source.Specular - 1) / 3
                : source.Specular;
            target.Shine = (1 - source.Roughness) * 255;

            UpdateDiffuseTexture(source, target);
            UpdateBumpTexture(source, target);
            UpdateTransparencyTexture(source, target);
        }

        private void UpdateDiffuseTexture(
            EltadorRenderMaterial source,
            Material simulatedMaterial)
        {
            var sourceDiffuseTexture = source.DiffuseTexture;

            if (!sourceDiffuseTexture.IsActive)
            {
                var newDiffuseTexture = GetFallbackTexture(GetDiffuseTexture(simulatedMaterial));

                SetDiffuseTexture(simulatedMaterial, newDiffuseTexture);

                return;
            }

            var nativeTexture = GetDiffuseTexture(simulatedMaterial) ?? new Texture();

            SetAlphaBlend(nativeTexture, source.ImageFade);
            SetCommonTextureValues(nativeTexture, sourceDiffuseTexture.FilePath, sourceDiffuseTexture.Transform);

            SetDiffuseTexture(simulatedMaterial, nativeTexture);
        }

        private void UpdateBumpTexture(
            EltadorRenderMaterial source,
            Material simulatedMaterial)
        {
            var sourceBumpTexture = source.BumpTexture;

            if (!sourceBumpTexture.IsActive)
            {
                var newBumpTexture = GetFallbackTexture(GetBumpTexture(simulatedMaterial));

                SetBumpTexture(simulatedMaterial, newBumpTexture);

                return;
            }

            var nativeTexture = GetBumpTexture(simulatedMaterial) ?? new Texture();

            var transform = sourceBumpTexture.UseExplicitTransformation
                ? sourceBumpTexture.Transform
                : source.DiffuseTexture.Transform;

            SetAlphaBlend(nativeTexture, source.BumpAmount);
            SetCommonTextureValues(nativeTexture, sourceBumpTexture.FilePath, transform);

            SetBumpTexture(simulatedMaterial, nativeTexture);
        }

        private void UpdateTransparencyTexture(
            EltadorRenderMaterial source,
            Material simulatedMaterial)
        {
            var sourceTransparencyTexture = source.TransparencyTexture;

            if (!sourceTransparencyTexture.IsActive)
            {
                var newOpacityTexture = GetFallbackTexture(GetOpacityTexture(simulatedMaterial));

                SetOpacityTexture(simulatedMaterial, newOpacityTexture);

                return;
            }

            var sourceDiffuseTexture = source.DiffuseTexture;
            var transparencyFilePath = sourceTransparencyTexture.FilePath;

            // Handling of transparency textures embedded in diffuse textures
            if (MaterialThresholds.IsTransparancyMask(source.Opacity) &&
                sourceDiffuseTexture.IsActive &&
                sourceDiffuseTexture.FilePath == transparencyFilePath &&
                _alphaMaskDetector.HasAlphaChannel(sourceDiffuseTexture.FilePath))
            {
                simulatedMaterial.AlphaTransparency = true;

                var newOpacityTexture = GetFallbackTexture(GetOpacityTexture(simulatedMaterial));

                SetOpacityTexture(simulatedMaterial, newOpacityTexture);

                return;
            }

            var nativeTexture = GetOpacityTexture(simulatedMaterial) ?? new Texture();

            var transform = sourceTransparencyTexture.UseExplicitTransformation
                ? sourceTransparencyTexture.Transform
                : source.DiffuseTexture.Transform;

            SetCommonTextureValues(nativeTexture, transparencyFilePath, transform);

            SetOpacityTexture(simulatedMaterial, nativeTexture);
        }

        // Replaces the original texture via disabling and setting the file name to null
        private static Texture GetFallbackTexture(Texture originalTexture)
        {
            if (originalTexture != null)
            {
                originalTexture.Enabled = false;
                originalTexture.FileName = null;
                return originalTexture;
            }
            else
            {
                // We don't want a texture, and we don't have one, so no action is required
                return null;
            }
        }

        private static void SetAlphaBlend(Texture nativeTexture, double alphaBlendAmount)
        {
            nativeTexture.SetAlphaBlendValues(alphaBlendAmount, 1.0, 1.0, 1.0, 1.0);
            nativeTexture.TextureCombineMode = TextureCombineMode.Blend;
        }

        private static void SetCommonTextureValues(Texture nativeTexture, string filePath,
            G3.dmat3 transform)
        {
            nativeTexture.Enabled = true;
            nativeTexture.FileName = filePath;

            nativeTexture.ApplyUvwTransform = true;
            nativeTexture.UvwTransform = RhinoUvwConverter.ConvertGlmToRhinoUvw(transform);
        }

        public RenderMaterial ParseToPhysicallyBased(EltadorRenderMaterial source)
        {
            // ReferenceMaterial is not recognized as a material, but rather as a child slot.
            // Therefore we have to use the material children and slots to set its properties.
            // See https://developer.rhino3d.com/guides/opennurbs/creating-importing-exporting-materials-physically-based/ for reference
            var target = (RenderMaterial) RenderContentType.NewContentFromTypeId(
                ContentUuids.PhysicallyBasedMaterialType);
            target.Name = source.Name;

            var diffuseTexture = source.DiffuseTexture;

            if (diffuseTexture.IsActive)
            {
                ApplyDiffuseTexture(source, target, diffuseTexture, source.TintColor);

                // If there is a diffuse texture, diffuse color gets ignored
                target.Fields.Set("pbr-base-color", new Color4f(source.DiffuseColor));
            }
            else
            {
                target.Fields.Set("pbr-base-color", new Color4f(source.DiffuseColor));
            }

            var transparencyTexture = source.TransparencyTexture;

            if (transparencyTexture.IsActive)
            {
                ApplyTransparencyTexture(source, target, transparencyTexture, diffuseTexture);
            }

            var bumpTexture = source.BumpTexture;

            if (bumpTexture.IsActive)
            {
                ApplyBumpTexture(source, target, bumpTexture, diffuseTexture);
            }

            switch (source.IsEmissive())
            {
                case true:
                    target.Fields.Set("pbr-emission", new Color4f(source.EmissiveColor));
                    target.Fields.Set("emission-multiplier", source.EmissiveStrength / 1000);
                    break;
            }

            target.Fields.Set("pbr-opacity", source.Opacity);
            target.Fields.Set("pbr-opacity-ior", source.IndexOfRefraction);
            target.Fields.Set("pbr-metallic", source.Metallic);
            target.Fields.Set("pbr-specular", source.Specular);

            var roughnessTexture = source.RoughnessTexture;

            if (roughnessTexture.IsActive)
            {
                // If there is a roughness texture, roughness gets ignored
                target.Fields.Set("pbr-roughness", 100.0);
                ApplyRoughnessTexture(roughnessTexture, diffuseTexture, target);
            }
            else
            {
                target.Fields.Set("pbr-roughness", source.Roughness);
            }

            return target;
        }

        private void ApplyDiffuseTexture(EltadorRenderMaterial source, RenderMaterial target,
            EltadorRenderMaterialTextureSlot diffuseTexture, Color tintColor)
        {
            var uvTransformation = diffuseTexture.UseExplicitTransformation
                ? diffuseTexture.Transform
                : G3.dmat3.Identity;

            var textureFromFile = CreateBitmapTexture(diffuseTexture, uvTransformation);

            var newTexture = CreateTintedTexture(textureFromFile, tintColor);

            var albedoTextureSlotName =
                target.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrBaseColor);

            SetTexture(target, albedoTextureSlotName, newTexture, source.ImageFade * 100);
        }

        private void ApplyBumpTexture(EltadorRenderMaterial source, RenderMaterial target,
            EltadorRenderMaterialTextureSlot bumpTexture, EltadorRenderMaterialTextureSlot diffuseTexture)
        {
            var uvTransformation = bumpTexture.UseExplicitTransformation
                ? bumpTexture.Transform
                : diffuseTexture.Transform;

            var newTexture = CreateBitmapTexture(bumpTexture, uvTransformation);

            var bumpTextureSlotName =
                target.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrBump);

            SetTexture(target, bumpTextureSlotName, newTexture, source.BumpAmount * 100);
        }

        private void ApplyTransparencyTexture(EltadorRenderMaterial source, RenderMaterial target,
            EltadorRenderMaterialTextureSlot transparencyTexture, EltadorRenderMaterialTextureSlot diffuseTexture)
        {
            string maskChannel = _alphaMaskDetector.HasAlphaChannel(transparencyTexture.FilePath)
                ? "alpha"
                : "luminance";

            var uvTransformation = transparencyTexture.UseExplicitTransformation
                ? transparencyTexture.Transform
                : diffuseTexture.Transform;
            var textureFromFile = CreateMaskTexture(transparencyTexture, uvTransformation, maskChannel);

            if (source.IsTransparent())
            {
                var refractionSlotName =
                    target.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrRefraction);

                SetTexture(target, refractionSlotName, textureFromFile, 100);
            }
            else
            {
                var opacityTextureSlotName =
                    target.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrOpacity);

                SetTexture(target, opacityTextureSlotName, textureFromFile, 100);
            }
        }

        private static void ApplyRoughnessTexture(EltadorRenderMaterialTextureSlot roughnessTexture,
            EltadorRenderMaterialTextureSlot diffuseTexture, RenderMaterial target)
        {
            var uvTransformation = roughnessTexture.UseExplicitTransformation
                ? roughnessTexture.Transform
                : diffuseTexture.Transform;

            var newTexture = CreateBitmapTexture(roughnessTexture, uvTransformation);

            var roughnessTextureSlotName =
                target.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrRoughness);

            SetTexture(target, roughnessTextureSlotName, newTexture, 100);
        }

        private static RenderTexture CreateBitmapTexture(EltadorRenderMaterialTextureSlot source,
            G3.dmat3 transformation)
        {
            var target = (RenderTexture) RenderContentType.NewContentFromTypeId(ContentUuids.BitmapTextureType);
            target.Fields.Set("filename", source.FilePath);

            var transformationParams = transformation.DecomposeTransformation();
            target.SetRepeat(
                new Vector3d(1 / transformationParams.Width, 1 / transformationParams.Height, 1),
                RenderContent.ChangeContexts.Ignore);
            target.SetRotation(
                new Vector3d(0, 0, Calculator.RadianToDegree(transformationParams.RotationAngle)),
                RenderContent.ChangeContexts.Ignore);
            target.Fields.Set("rdk-texture-adjust-invert", source.IsInverted);
            target.Fields.Set("rdk-texture-adjust-multiplier", source.Brightness);

            return target;
        }

        private static RenderTexture CreateMaskTexture(EltadorRenderMaterialTextureSlot source,
            G3.dmat3 transformation,
            string maskChannel)
        {
            var target = (RenderTexture) RenderContentType.NewContentFromTypeId(ContentUuids.MaskTextureType);
            var transformationParams = transformation.DecomposeTransformation();
            target.SetRepeat(
                new Vector3d(1 / transformationParams.Width, 1 / transformationParams.Height, 1),
                RenderContent.ChangeContexts.Ignore);
            target.SetRotation(
                new Vector3d(0, 0, Calculator.RadianToDegree(transformationParams.RotationAngle)),
                RenderContent.ChangeContexts.Ignore);
            target.Fields.Set("mask-type", maskChannel);

            var texture = CreateBitmapTexture(source, G3.dmat3.Identity);

            target.SetChild(texture, "source-texture");
            target.SetChildSlotOn("source-texture", true, RenderContent.ChangeContexts.Ignore);
            target.SetChildSlotAmount("source-texture", 100.0, RenderContent.ChangeContexts.Ignore);

            return target;
        }

        private static RenderTexture CreateTintedTexture(RenderTexture originalTexture, Color tintColor)
        {
            if (tintColor.IsWhite())
            {
                return originalTexture;
            }

            var composedTexture =
                (RenderTexture) RenderContentType.NewContentFromTypeId(new Guid(MultiplyTextureTypeId));
            composedTexture.SetRepeat(new Vector3d(1, 1, 1), RenderContent.ChangeContexts.Ignore);
            composedTexture.SetRotation(new Vector3d(0, 0, 0), RenderContent.ChangeContexts.Ignore);
            composedTexture.SetChild(originalTexture, "color-one");
            composedTexture.SetChildSlotOn("color-one", true, RenderContent.ChangeContexts.Ignore);
            composedTexture.SetChildSlotAmount("color-one", 100.0, RenderContent.ChangeContexts.Ignore);
            composedTexture.Fields.Set("color-two", new Color4f(tintColor));

            return composedTexture;
        }

        private static void SetTexture(RenderMaterial renderMaterial, string slotName, RenderTexture texture,
            double amount)
        {
            renderMaterial.SetChild(texture, slotName);
            renderMaterial.SetChildSlotOn(slotName, true, RenderContent.ChangeContexts.Ignore);
            renderMaterial.SetChildSlotAmount(slotName, amount, RenderContent.ChangeContexts.Ignore);
        }

        private static Texture GetDiffuseTexture(Material material)
        {
            return material.GetTexture(TextureType.Bitmap);
        }

        private static void SetDiffuseTexture(Material material, Texture newTexture)
        {
            material.SetTexture(newTexture,
                TextureType.Bitmap);
        }

        private static Texture GetBumpTexture(Material material)
        {
            return material.GetTexture(TextureType.Bump);
        }

        private static void SetBumpTexture(Material material, Texture newTexture)
        {
            material.SetTexture(newTexture,
                TextureType.Bump);
        }

        private static Texture GetOpacityTexture(Material material)
        {
            return material.GetTexture(TextureType.Transparency);
        }

        private static void SetOpacityTexture(Material material, Texture newTexture)
        {
            material.SetTexture(newTexture,
                TextureType.Transparency);
        }
    }
}
