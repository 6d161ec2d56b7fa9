// Stand-in for the product's material sections (Eltador.Cad.Materials): albedo, height, reflection, roughness, transparency and the kind-specific settings.
using GlmSharp;

namespace Eltador.Cad.Materials;

public abstract class AlbedoSettings
{
}

public class ColorAlbedoSettings : AlbedoSettings
{
    /// <summary>Linear colour.</summary>
    public dvec3 Color { get; init; }
}

public class TextureAlbedoSettings : AlbedoSettings
{
    public Texture Texture { get; init; }
    public dvec3 TintColor { get; init; }
}

/// <summary>
/// A texture blended with a plain colour; ImageFade is the share of the texture.
/// </summary>
public class ColoredTextureAlbedoSettings : TextureAlbedoSettings
{
    public dvec3 Color { get; init; }
    public double ImageFade { get; init; }
}

public abstract class HeightSettings
{
}

public class BumpHeightSettings : HeightSettings
{
    public double Amount { get; init; }
    public ImageTexture BumpTexture { get; init; }
}

public class NormalHeightSettings : HeightSettings
{
    public double Intensity { get; init; }
    public ImageTexture NormalTexture { get; init; }
}

public class DisplacementHeightSettings : HeightSettings
{
    public double Amount { get; init; }
    public ImageTexture DisplacementTexture { get; init; }
}

/// <summary>
/// A height texture whose kind (bump or normal map) is left for the renderer to decide.
/// </summary>
public class UnspecifiedHeightSettings : HeightSettings
{
    public double Height { get; init; }
    public ImageTexture Texture { get; init; }
}

public class BasicReflectionSettings
{
    public double Specular { get; init; }
    public RoughnessSettings Roughness { get; init; }
}

public class FullReflectionSettings
{
    public double Metallic { get; init; }
    public double Specular { get; init; }
    public RoughnessSettings Roughness { get; init; }
}

public abstract class RoughnessSettings
{
}

public class PlainRoughnessSettings : RoughnessSettings
{
    public double Roughness { get; init; }
}

public class TextureRoughnessSettings : RoughnessSettings
{
    public ImageTexture RoughnessTexture { get; init; }
    public double RoughnessFallback { get; init; }
}

public abstract class TransparencySettings
{
}

public class AlphaTransparencySettings : TransparencySettings
{
    public double Opacity { get; init; }
    public double RefractiveIndex { get; init; }
    public dvec3 TintColor { get; init; }
}

public class FrostedGlassTransparencySettings : AlphaTransparencySettings
{
}

public class TransparencyTextureTransparencySettings : AlphaTransparencySettings
{
    public ImageTexture TransparencyTexture { get; init; }
}

/// <summary>
/// A cut-out mask: the texture alone decides where the surface is present.
/// </summary>
public class MaskTextureTransparencySettings : TransparencySettings
{
    public ImageTexture MaskTexture { get; init; }
}

public class IlluminationSettings
{
    public dvec3 Color { get; init; }
    public double Strength { get; init; }
}

/// <summary>
/// Height of grass blades or carpet pile and its variation, in metres; the older, shared form of the
/// grass and carpet settings.
/// </summary>
public class StrawSettings
{
    public double Height { get; init; }
    public double HeightVariation { get; init; }
}

public class GrassSettings : StrawSettings
{
}

public class CarpetSettings : StrawSettings
{
}

/// <summary>
/// DirectionAngle is normalized to [0, 1) of a full turn.
/// </summary>
public class WindSettings
{
    public double DirectionAngle { get; init; }
    public double Intensity { get; init; }
}
