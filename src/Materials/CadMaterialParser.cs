/*
 * Copies a CAD-side Material into an existing EltadorRenderMaterial, in place.
 * UpdateRenderMaterial picks the material kind by pattern match, sets MaterialType and calls the
 * section helpers that this kind carries. Each helper writes only the target fields it owns, so
 * fields from sections a kind lacks keep whatever value the target already had. Texture sections
 * become texture slots through ConvertImageTexture or ConvertVideoTexture, both of which need a
 * file path source. An unknown subtype at any level throws ArgumentOutOfRangeException.
 */
namespace Eltador.Rhino.Plugin.Materials;

#nullable enable

using System;

using Eltador.Cad.Materials;
using Eltador.Materials;
using GlmSharp;

public partial class CadMaterialParser
{
    /// <summary>
    /// Written to VideoPath whenever the albedo has no video texture.
    /// </summary>
    private static readonly string NoVideoPath = string.Empty;

    public void UpdateRenderMaterial(EltadorRenderMaterial target, Material source)
    {
        // we need to update the material version in every case, because for things like texture changes on a material, the Material.MaterialVersion property is not updated, and
        // therefore our C++ side sees no change in the material version.
        target.UpdateVersion();

        // Cases are tested from top to bottom, and a source that matches several cases takes the
        // first. Default and Clearcoat use full reflection, which also sets Metallic; the other
        // kinds use basic reflection, which leaves Metallic as it was.
        switch (source)
        {
            case DefaultMaterial defaultMaterial:
                target.MaterialType = MaterialType.Default;
                UpdateFromAlbedoSettings(target, defaultMaterial.Albedo);
                UpdateFromHeightSettings(target, defaultMaterial.Height);
                UpdateFromFullReflectionSettings(target, defaultMaterial.Reflection);
                // Transparency runs after albedo, and most transparency kinds write TintColor, so
                // a tint from transparency replaces one set by the albedo.
                UpdateFromTransparency(target, defaultMaterial.Transparency);
                break;
            case GrassMaterial grassMaterial:
                target.MaterialType = MaterialType.Grass;
                UpdateFromAlbedoSettings(target, grassMaterial.Albedo);
                UpdateFromHeightSettings(target, grassMaterial.Height);
                UpdateFromBasicReflectionSettings(target, grassMaterial.Reflection);
                UpdateFromGrassSettings(target, grassMaterial.GrassSettings);
                break;
            // Water writes no albedo, height, reflection or transparency fields; those keep the
            // target's earlier values.
            case WaterMaterial waterMaterial:
                target.MaterialType = MaterialType.Water;
                UpdateFromWaterMaterial(target, waterMaterial);
                break;
            case FoliageMaterial foliageMaterial:
                target.MaterialType = MaterialType.Foliage;
                UpdateFromAlbedoSettings(target, foliageMaterial.Albedo);
                UpdateFromHeightSettings(target, foliageMaterial.Height);
                UpdateFromBasicReflectionSettings(target, foliageMaterial.Reflection);
                UpdateFromTransparency(target, foliageMaterial.Transparency);
                break;
            // Clearcoat calls no transparency helper, so Opacity, IsSolidGlass and
            // TransparencyTexture are left unchanged.
            case ClearcoatMaterial clearcoatMaterial:
                target.MaterialType = MaterialType.Clearcoat;
                UpdateFromAlbedoSettings(target, clearcoatMaterial.Albedo);
                UpdateFromHeightSettings(target, clearcoatMaterial.Height);
                UpdateFromFullReflectionSettings(target, clearcoatMaterial.Reflection);
                break;
            case CarpetMaterial carpetMaterial:
                target.MaterialType = MaterialType.Carpet;
                UpdateFromAlbedoSettings(target, carpetMaterial.Albedo);
                UpdateFromHeightSettings(target, carpetMaterial.Height);
                UpdateFromBasicReflectionSettings(target, carpetMaterial.Reflection);
                UpdateFromCarpetSettings(target, carpetMaterial.CarpetSettings);
                break;
            case SelfIlluminatedMaterial selfIlluminatedMaterial:
                target.MaterialType = MaterialType.SelfIlluminated;
                UpdateFromAlbedoSettings(target, selfIlluminatedMaterial.Albedo);
                UpdateFromHeightSettings(target, selfIlluminatedMaterial.Height);
                UpdateFromBasicReflectionSettings(target, selfIlluminatedMaterial.Reflection);
                UpdateFromTransparency(target, selfIlluminatedMaterial.Transparency);
                UpdateFromIlluminationSettings(target, selfIlluminatedMaterial.Illumination);
                break;
            case GlassMaterial glassMaterial:
                target.MaterialType = MaterialType.Glass;
                UpdateFromAlbedoSettings(target, glassMaterial.Albedo);
                UpdateFromHeightSettings(target, glassMaterial.Height);
                UpdateFromBasicReflectionSettings(target, glassMaterial.Reflection);
                UpdateFromTransparency(target, glassMaterial.Transparency);
                break;
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(source), $"Invalid Material Type {source.GetType()}.");
        }
    }

    private void UpdateFromWaterMaterial(EltadorRenderMaterial target, WaterMaterial waterMaterial)
    {
        target.WaterColor = waterMaterial.WaterColor.ToSolidDrawingColor();
        target.WaterCausticsIntensity = waterMaterial.CausticsIntensity;
        target.WaterWaveHeight = waterMaterial.WaveHeight;
        target.WaterWaveScale = waterMaterial.WaveScale;

        // set water wind settings
        var windOverrides = waterMaterial.WindSettingsOverrides;
        // With overrides present, the intensity and angle are turned into an x/y direction and the
        // override flag is set. Otherwise the flag is cleared and the constant fallback direction
        // is written, so no stale override survives.
        if (windOverrides is not null)
        {
            target.WaterOverrideWindSettings = true;
            var windDirection = WaterParamsHelper.ConvertWindIntensityAndAngleToDirection(windOverrides.Intensity, windOverrides.DirectionAngle);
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

    private void UpdateFromAlbedoSettings(EltadorRenderMaterial target, AlbedoSettings albedoSettings)
    {
        // Falls through to the throwing arm for a null texture as well, since null matches neither
        // type pattern; the ?. only keeps the message from failing.
        EltadorRenderMaterialTextureSlot ParseTexture(Texture texture)
        {
            return texture switch
            {
                VideoTexture videoTexture => ConvertVideoTexture(videoTexture),
                ImageTexture imageTexture => ConvertAlbedoImageTexture(imageTexture),
                _ => throw new ArgumentOutOfRangeException(nameof(texture), $"Invalid Texture Type {texture?.GetType()}."),
            };
        }

        // Only a video texture carries a video path; an image texture yields NoVideoPath.
        string ParseVideoPath(Texture texture) => texture switch
        {
            VideoTexture videoTexture => videoTexture.VideoSource.Filepath,
            _ => NoVideoPath,
        };

        switch (albedoSettings)
        {
            // A plain colour clears the texture and video and sets ImageFade to 1, but leaves
            // TintColor untouched.
            case ColorAlbedoSettings colorAlbedoSettings:
                target.DiffuseColor = colorAlbedoSettings.Color.ToSolidDrawingColor();
                target.ImageFade = 1;
                target.DiffuseTexture = EltadorRenderMaterialTextureSlot.Default;
                target.VideoPath = NoVideoPath;
                break;
            // The only albedo kind that writes all five albedo fields from the source, ImageFade
            // included.
            case ColoredTextureAlbedoSettings coloredTextureAlbedoSettings:
                target.DiffuseColor = coloredTextureAlbedoSettings.Color.ToSolidDrawingColor();
                target.TintColor = coloredTextureAlbedoSettings.TintColor.ToSolidDrawingColor();
                target.ImageFade = coloredTextureAlbedoSettings.ImageFade;
                target.DiffuseTexture = ParseTexture(coloredTextureAlbedoSettings.Texture);
                target.VideoPath = ParseVideoPath(coloredTextureAlbedoSettings.Texture);
                break;
            // Texture-only albedo uses the fallback colour as its diffuse colour and fixes
            // ImageFade at 1.
            case TextureAlbedoSettings textureAlbedoSettings:
                target.TintColor = textureAlbedoSettings.TintColor.ToSolidDrawingColor();
                target.DiffuseTexture = ParseTexture(textureAlbedoSettings.Texture);
                target.DiffuseColor = MaterialConstants.AlbedoColorFallback.ToSolidDrawingColor();
                target.ImageFade = 1;
                target.VideoPath = ParseVideoPath(textureAlbedoSettings.Texture);
                break;
            // A missing albedo falls back like a plain colour but uses the constant colour;
            // TintColor is again left as it was.
            case null:
                target.DiffuseColor = MaterialConstants.AlbedoColorFallback.ToSolidDrawingColor();
                target.ImageFade = 1;
                target.DiffuseTexture = EltadorRenderMaterialTextureSlot.Default;
                target.VideoPath = NoVideoPath;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(albedoSettings));
        }
    }

    private void UpdateFromHeightSettings(EltadorRenderMaterial target, HeightSettings? heightSettings)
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
            // Normal maps write NormalMapIntensity instead of BumpAmount, so BumpAmount keeps its
            // earlier value.
            case NormalHeightSettings normalHeightSettings:
                target.BumpMapType = BumpMapKind.Normal;
                target.NormalMapIntensity = normalHeightSettings.Intensity;
                target.BumpTexture = ConvertNonAlbedoImageTexture(normalHeightSettings.NormalTexture);
                break;
            // With no height settings, the type is reset to Bump with an empty slot; BumpAmount
            // and NormalMapIntensity are not reset.
            case null:
                target.BumpMapType = BumpMapKind.Bump;
                target.BumpTexture = EltadorRenderMaterialTextureSlot.Default;
                break;
            default:
                // heightSettings is non-null here, because the null case is handled above.
                throw new ArgumentOutOfRangeException(nameof(heightSettings), $"Invalid Height Type {heightSettings.GetType()}.");
        }
    }

    private void UpdateFromFullReflectionSettings(EltadorRenderMaterial target, FullReflectionSettings fullReflectionSettings)
    {
        target.Metallic = fullReflectionSettings.Metallic;
        target.Specular = fullReflectionSettings.Specular;
        UpdateFromRoughnessSettings(target, fullReflectionSettings.Roughness);
    }

    /// <summary>
    /// Writes no Metallic, so materials using basic reflection keep whatever Metallic the target
    /// held.
    /// </summary>
    private void UpdateFromBasicReflectionSettings(EltadorRenderMaterial target, BasicReflectionSettings basicReflectionSettings)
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
            // The plain roughness value is still written alongside the texture, as its fallback.
            case TextureRoughnessSettings textureRoughnessSettings:
                target.Roughness = textureRoughnessSettings.RoughnessFallback;
                target.RoughnessTexture = ConvertNonAlbedoImageTexture(textureRoughnessSettings.RoughnessTexture);
                break;
            default:
                // A null roughness reaches this arm and throws, unlike the nullable albedo, height
                // and transparency sections.
                throw new ArgumentOutOfRangeException(nameof(roughnessSettings), $"Invalid Roughness Type {roughnessSettings?.GetType()}.");
        }
    }

    private void UpdateFromTransparency(EltadorRenderMaterial target, TransparencySettings transparencySettings)
    {
        switch (transparencySettings)
        {
            // Frosted glass is the only transparency kind that sets IsSolidGlass to true.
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
                target.TransparencyTexture = ConvertNonAlbedoImageTexture(transparencyTextureTransparencySettings.TransparencyTexture);
                target.IsSolidGlass = false;
                break;
            case AlphaTransparencySettings alphaTransparencySettings:
                target.Opacity = alphaTransparencySettings.Opacity;
                target.IndexOfRefraction = alphaTransparencySettings.RefractiveIndex;
                target.TintColor = alphaTransparencySettings.TintColor.ToSolidDrawingColor();
                target.IsSolidGlass = false;
                target.TransparencyTexture = EltadorRenderMaterialTextureSlot.Default;
                break;
            // A mask forces Opacity to 1 and leaves IndexOfRefraction and TintColor unchanged.
            case MaskTextureTransparencySettings maskTextureTransparencySettings:
                target.TransparencyTexture = ConvertNonAlbedoImageTexture(maskTextureTransparencySettings.MaskTexture);
                target.IsSolidGlass = false;
                target.Opacity = 1;
                break;
            // No transparency makes the material opaque with no texture; IndexOfRefraction and
            // TintColor keep their earlier values.
            case null:
                target.IsSolidGlass = false;
                target.Opacity = 1;
                target.TransparencyTexture = EltadorRenderMaterialTextureSlot.Default;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(transparencySettings), $"Invalid Transparency Type {transparencySettings.GetType()}.");
        }
    }

    private void UpdateFromIlluminationSettings(EltadorRenderMaterial target, IlluminationSettings illuminationSettings)
    {
        target.EmissiveColor = illuminationSettings.Color.ToSolidDrawingColor();
        target.EmissiveStrength = illuminationSettings.Strength;
    }

    /// <summary>
    /// Carpet reuses the grass height fields on the target, so both kinds write the same two
    /// values.
    /// </summary>
    private void UpdateFromCarpetSettings(EltadorRenderMaterial target, CarpetSettings carpetSettings)
    {
        target.GrassHeight = carpetSettings.Height;
        target.GrassHeightVariation = carpetSettings.HeightVariation;
    }

    private void UpdateFromGrassSettings(EltadorRenderMaterial target, GrassSettings grassSettings)
    {
        target.GrassHeight = grassSettings.Height;
        target.GrassHeightVariation = grassSettings.HeightVariation;
    }

    /// <summary>
    /// Takes the slot's file path from the thumbnail source and always sets
    /// UseExplicitTransformation. When the texture has no explicit transformation, the identity
    /// matrix is used. WorldCoordinateSystemType is not assigned here, so the slot's own initial
    /// value remains.
    /// </summary>
    private EltadorRenderMaterialTextureSlot ConvertVideoTexture(VideoTexture texture)
    {
        return new EltadorRenderMaterialTextureSlot
        {
            // video texture can only have filepath sources, so the cast will always work
            FilePath = texture.ThumbnailSource is FilepathTextureSource filepath ? filepath.Filepath : throw new ArgumentOutOfRangeException(nameof(texture), $"Invalid ImageSource Type {texture.ThumbnailSource.GetType()}."),
            Brightness = texture.Brightness,
            IsInverted = texture.IsInverted,
            UseExplicitTransformation = true,
            Transform = texture.Transformation is ExplicitTransformation explicitTexture ? explicitTexture : dmat3.Identity,
        };
    }

    /// <summary>
    /// The explicit-transformation flag is true only when the texture actually carries an
    /// ExplicitTransformation.
    /// </summary>
    private EltadorRenderMaterialTextureSlot ConvertNonAlbedoImageTexture(ImageTexture texture)
    {
        var useExplicitTransformation = texture.Transformation is ExplicitTransformation;
        return ConvertImageTexture(texture, useExplicitTransformation);
    }

    /// <summary>
    /// Albedo slots always set the explicit flag, so a texture without a transformation is sent
    /// with the identity matrix.
    /// </summary>
    private EltadorRenderMaterialTextureSlot ConvertAlbedoImageTexture(ImageTexture texture)
    {
        return ConvertImageTexture(texture, true);
    }

    private EltadorRenderMaterialTextureSlot ConvertImageTexture(ImageTexture texture, bool useExplicitTransformation)
    {
        // Defaults for a texture without an explicit transformation: the identity matrix in
        // Meters. Both are replaced together when one is present.
        var transform = dmat3.Identity;
        var worldCoordinateSystemType = WorldCoordinateSystemType.Meters;

        if (texture.Transformation is ExplicitTransformation explicitTexture)
        {
            transform = explicitTexture;
            worldCoordinateSystemType = explicitTexture.WorldCoordinateSystemType;
        }

        return new EltadorRenderMaterialTextureSlot
        {
            FilePath = texture.ImageSource is FilepathTextureSource filepath ? filepath.Filepath : throw new ArgumentOutOfRangeException(nameof(texture), $"Invalid ImageSource Type {texture.ImageSource.GetType()}."),
            Brightness = texture.Brightness,
            IsInverted = texture.IsInverted,
            UseExplicitTransformation = useExplicitTransformation,
            Transform = transform,
            WorldCoordinateSystemType = worldCoordinateSystemType,
        };
    }
}
