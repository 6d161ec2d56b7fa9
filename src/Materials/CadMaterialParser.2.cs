using System;
using System.Drawing;
using Eltador.Cad.Materials;
using Eltador.Extensions.Exceptions;
using Eltador.Materials;
using Eltador.Rhino.Plugin.Extensions;

namespace Eltador.Rhino.Plugin.Materials
{
    public class CadMaterialParser
    {
        private static readonly string NoVideoPath = string.Empty;

        public void UpdateRenderMaterial(EltadorRenderMaterial target, Cad.Materials.Material source)
        {
            target.UpdateVersion();

            switch (source)
            {
                case DefaultMaterial defaultMaterial:
                    target.MaterialType = EltadorMaterialType.Standard;
                    UpdateFromAlbedoSettings(target, defaultMaterial.Albedo);
                    UpdateFromHeightSettings(target, defaultMaterial.Height);
                    UpdateFromFullReflectionSettings(target, defaultMaterial.Reflection);
                    UpdateFromTransparency(target, defaultMaterial.Transparency);
                    break;
                case GrassMaterial grassMaterial:
                    target.MaterialType = EltadorMaterialType.Grass;
                    UpdateFromAlbedoSettings(target, grassMaterial.Albedo);
                    UpdateFromHeightSettings(target, grassMaterial.Height);
                    UpdateFromBasicReflectionSettings(target, grassMaterial.Reflection);
                    UpdateFromStrawSettings(target, grassMaterial.Straw);
                    break;
                case WaterMaterial waterMaterial:
                    target.MaterialType = EltadorMaterialType.Water;
                    UpdateFromWaterMaterial(target, waterMaterial);
                    break;
                case FoliageMaterial foliageMaterial:
                    target.MaterialType = EltadorMaterialType.Foliage;
                    UpdateFromAlbedoSettings(target, foliageMaterial.Albedo);
                    UpdateFromHeightSettings(target, foliageMaterial.Height);
                    UpdateFromBasicReflectionSettings(target, foliageMaterial.Reflection);
                    UpdateFromTransparency(target, foliageMaterial.Transparency);
                    break;
                case ClearcoatMaterial clearcoatMaterial:
                    target.MaterialType = EltadorMaterialType.Clearcoat;
                    UpdateFromAlbedoSettings(target, clearcoatMaterial.Albedo);
                    UpdateFromHeightSettings(target, clearcoatMaterial.Height);
                    UpdateFromFullReflectionSettings(target, clearcoatMaterial.Reflection);
                    break;
                case CarpetMaterial carpetMaterial:
                    target.MaterialType = EltadorMaterialType.Carpet;
                    UpdateFromAlbedoSettings(target, carpetMaterial.Albedo);
                    UpdateFromHeightSettings(target, carpetMaterial.Height);
                    UpdateFromBasicReflectionSettings(target, carpetMaterial.Reflection);
                    UpdateFromStrawSettings(target, carpetMaterial.Straw);
                    break;
                case SelfIlluminatedMaterial selfIlluminatedMaterial:
                    target.MaterialType = EltadorMaterialType.SelfIlluminating;
                    UpdateFromAlbedoSettings(target, selfIlluminatedMaterial.Albedo);
                    UpdateFromHeightSettings(target, selfIlluminatedMaterial.Height);
                    UpdateFromBasicReflectionSettings(target, selfIlluminatedMaterial.Reflection);
                    UpdateFromTransparency(target, selfIlluminatedMaterial.Transparency);
                    UpdateFromIlluminationSettings(target, selfIlluminatedMaterial.Illumination);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(source), $"Invalid Material Type {source.GetType()}.");
            }
        }

        private void UpdateFromWaterMaterial(EltadorRenderMaterial target, WaterMaterial waterMaterial)
        {
            target.WaterColor = waterMaterial.WaterColor.ToSolidDrawingColor();
            target.WaterCausticsIntensity = waterMaterial.CausticsIntensity;
            target.WaterWaveHeight = waterMaterial.WaveHeight;
            target.WaterWaveScale = waterMaterial.WaveScale;

            var windSettings = waterMaterial.WindSettingsOverrides;
            if (windSettings != null)
            {
                target.WaterOverrideWindSettings = true;

                var direction = WaterParamsHelper.ConvertWindIntensityAndAngleToDirection(
                    windSettings.Intensity, windSettings.DirectionAngle);

                target.WaterWindDirectionX = direction.x;
                target.WaterWindDirectionY = direction.y;
            }
            else
            {
                target.WaterOverrideWindSettings = false;
                target.WaterWindDirectionX = MaterialConstants.WindDirectionFallback.x;
                target.WaterWindDirectionY = MaterialConstants.WindDirectionFallback.y;
            }
        }

        private void UpdateFromAlbedoSettings(EltadorRenderMaterial target, AlbedoSettings albedoSettings)
        {
            switch (albedoSettings)
            {
                case ColorAlbedoSettings colorAlbedoSettings:
                    target.DiffuseColor = colorAlbedoSettings.Color.ToSolidDrawingColor();
                    target.ImageFade = 1;
                    target.DiffuseTexture = EltadorRenderMaterialTextureSlot.Default;
                    target.VideoPath = NoVideoPath;
                    break;
                case ColoredTextureAlbedoSettings coloredTextureAlbedoSettings:
                    target.DiffuseColor = coloredTextureAlbedoSettings.Color.ToSolidDrawingColor();
                    target.TintColor = coloredTextureAlbedoSettings.TintColor.ToSolidDrawingColor();
                    target.ImageFade = coloredTextureAlbedoSettings.ImageFade;
                    target.DiffuseTexture = ParseTexture(coloredTextureAlbedoSettings.Texture);
                    target.VideoPath = ParseVideoPath(coloredTextureAlbedoSettings.Texture);
                    break;
                case TextureAlbedoSettings textureAlbedoSettings:
                    target.TintColor = textureAlbedoSettings.TintColor.ToSolidDrawingColor();
                    target.DiffuseTexture = ParseTexture(textureAlbedoSettings.Texture);
                    target.DiffuseColor = MaterialConstants.AlbedoColorFallback.ToSolidDrawingColor();
                    target.ImageFade = 1;
                    target.VideoPath = ParseVideoPath(textureAlbedoSettings.Texture);
                    break;
                case null:
                    target.DiffuseColor = MaterialConstants.AlbedoColorFallback.ToSolidDrawingColor();
                    target.ImageFade = 1;
                    target.DiffuseTexture = EltadorRenderMaterialTextureSlot.Default;
                    target.VideoPath = NoVideoPath;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(albedoSettings));
            }

            EltadorRenderMaterialTextureSlot ParseTexture(Texture texture)
            {
                switch (texture)
                {
                    case VideoTexture videoTexture:
                        return ConvertVideoTexture(videoTexture);
                    case ImageTexture imageTexture:
                        return ConvertAlbedoImageTexture(imageTexture);
                    default:
                        throw new ArgumentOutOfRangeException(
                            nameof(texture), $"Invalid Texture Type {texture?.GetType()}.");
                }
            }

            string ParseVideoPath(Texture texture)
            {
                return texture is VideoTexture videoTexture
                    ? videoTexture.VideoSource.Filepath
                    : NoVideoPath;
            }
        }

        private void UpdateFromHeightSettings(EltadorRenderMaterial target, HeightSettings heightSettings)
        {
            switch (heightSettings)
            {
                case BumpHeightSettings bumpHeightSettings:
                    target.BumpMapType = BumpMapKind.Bump;
                    target.BumpAmount = bumpHeightSettings.Amount;
                    target.BumpTexture = ConvertNonAlbedoImageTexture(bumpHeightSettings.BumpTexture);
                    break;
                case DisplacementHeightSettings displacementHeightSettings:
                    target.BumpMapType = BumpMapKind.Displacement;
                    target.BumpAmount = displacementHeightSettings.Amount;
                    target.BumpTexture = ConvertNonAlbedoImageTexture(displacementHeightSettings.DisplacementTexture);
                    break;
                case NormalHeightSettings normalHeightSettings:
                    target.BumpMapType = BumpMapKind.Normal;
                    target.NormalMapIntensity = normalHeightSettings.Intensity;
                    target.BumpTexture = ConvertNonAlbedoImageTexture(normalHeightSettings.NormalTexture);
                    break;
                case null:
                    target.BumpMapType = BumpMapKind.Bump;
                    target.BumpTexture = EltadorRenderMaterialTextureSlot.Default;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(heightSettings), $"Invalid Height Type {heightSettings.GetType()}.");
            }
        }

        private void UpdateFromFullReflectionSettings(
            EltadorRenderMaterial target, FullReflectionSettings fullReflectionSettings)
        {
            target.Metallic = fullReflectionSettings.Metallic;
            target.Specular = fullReflectionSettings.Specular;
            UpdateFromRoughnessSettings(target, fullReflectionSettings.Roughness);
        }

        private void UpdateFromBasicReflectionSettings(
            EltadorRenderMaterial target, BasicReflectionSettings basicReflectionSettings)
        {
            target.Specular = basicReflectionSettings.Specular;
            UpdateFromRoughnessSettings(target, basicReflectionSettings.Roughness);
        }

        private void UpdateFromRoughnessSettings(EltadorRenderMaterial target, RoughnessSettings roughnessSettings)
        {
            switch (roughnessSettings)
            {
                case PlainRoughnessSettings plainRoughnessSettings:
                    target.Roughness = plainRoughnessSettings.Roughness;
                    target.RoughnessTexture = EltadorRenderMaterialTextureSlot.Default;
                    break;
                case TextureRoughnessSettings textureRoughnessSettings:
                    target.RoughnessTexture = ConvertNonAlbedoImageTexture(textureRoughnessSettings.RoughnessTexture);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(roughnessSettings), $"Invalid Roughness Type {roughnessSettings?.GetType()}.");
            }
        }

        private void UpdateFromTransparency(EltadorRenderMaterial target, TransparencySettings transparencySettings)
        {
            switch (transparencySettings)
            {
                case FrostedGlassTransparencySettings frostedGlassTransparencySettings:
                    target.IsSolidGlass = true;
                    target.Opacity = frostedGlassTransparencySettings.Opacity;
                    target.IndexOfRefraction = frostedGlassTransparencySettings.RefractiveIndex;
                    target.TintColor = frostedGlassTransparencySettings.TintColor.ToSolidDrawingColor();
                    target.TransparencyTexture = EltadorRenderMaterialTextureSlot.Default;
                    break;
                case TransparencyTextureTransparencySettings transparencyTextureTransparencySettings:
                    target.Opacity = transparencyTextureTransparencySettings.Opacity;
                    target.IndexOfRefraction = transparencyTextureTransparencySettings.RefractiveIndex;
                    target.TintColor = transparencyTextureTransparencySettings.TintColor.ToSolidDrawingColor();
                    target.TransparencyTexture = ConvertNonAlbedoImageTexture(
                        transparencyTextureTransparencySettings.TransparencyTexture);
                    target.IsSolidGlass = false;
                    break;
                case AlphaTransparencySettings alphaTransparencySettings:
                    target.Opacity = alphaTransparencySettings.Opacity;
                    target.IndexOfRefraction = alphaTransparencySettings.RefractiveIndex;
                    target.TintColor = alphaTransparencySettings.TintColor.ToSolidDrawingColor();
                    target.IsSolidGlass = false;
                    target.TransparencyTexture = EltadorRenderMaterialTextureSlot.Default;
                    break;
                case MaskTextureTransparencySettings maskTextureTransparencySettings:
                    target.TransparencyTexture = ConvertNonAlbedoImageTexture(maskTextureTransparencySettings.MaskTexture);
                    target.IsSolidGlass = false;
                    target.Opacity = 1;
                    break;
                case null:
                    target.IsSolidGlass = false;
                    target.Opacity = 1;
                    target.TransparencyTexture = EltadorRenderMaterialTextureSlot.Default;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(transparencySettings), $"Invalid Transparency Type {transparencySettings.GetType()}.");
            }
        }

        private void UpdateFromIlluminationSettings(EltadorRenderMaterial target, IlluminationSettings illuminationSettings)
        {
            target.EmissiveColor = illuminationSettings.Color.ToSolidDrawingColor();
            target.EmissiveStrength = illuminationSettings.Strength;
        }

        private void UpdateFromStrawSettings(EltadorRenderMaterial target, StrawSettings strawSettings)
        {
            target.GrassHeight = strawSettings.Height;
            target.GrassHeightVariation = strawSettings.HeightVariation;
        }

        private EltadorRenderMaterialTextureSlot ConvertVideoTexture(VideoTexture texture)
        {
            if (!(texture.ThumbnailSource is FilepathTextureSource filepathSource))
            {
                throw new ArgumentOutOfRangeException(nameof(texture),
                    $"Invalid ImageSource Type {texture.ThumbnailSource?.GetType()}.");
            }

            return new EltadorRenderMaterialTextureSlot
            {
                FilePath = filepathSource.Filepath,
                Brightness = texture.Brightness,
                IsInverted = texture.IsInverted,
                UseExplicitTransformation = true,
                Transform = texture.Transformation as ExplicitTransformation ?? ExplicitTransformation.Identity
            };
        }

        private EltadorRenderMaterialTextureSlot ConvertNonAlbedoImageTexture(ImageTexture texture)
        {
            var useExplicitTransformation = texture.Transformation is ExplicitTransformation;

            return ConvertImageTexture(texture, useExplicitTransformation);
        }

        private EltadorRenderMaterialTextureSlot ConvertAlbedoImageTexture(ImageTexture texture)
        {
            return ConvertImageTexture(texture, true);
        }

        private EltadorRenderMaterialTextureSlot ConvertImageTexture(
            ImageTexture texture, bool useExplicitTransformation)
        {
            if (!(texture.ImageSource is FilepathTextureSource filepathSource))
            {
                throw new ArgumentOutOfRangeException(nameof(texture),
                    $"Invalid ImageSource Type {texture.ImageSource?.GetType()}.");
            }

            return new EltadorRenderMaterialTextureSlot
            {
                FilePath = filepathSource.Filepath,
                Brightness = texture.Brightness,
                IsInverted = texture.IsInverted,
                UseExplicitTransformation = useExplicitTransformation,
                Transform = texture.Transformation as ExplicitTransformation ?? ExplicitTransformation.Identity
            };
        }
    }
}
