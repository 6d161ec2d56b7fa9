// Stand-in for the product's CAD material description (Eltador.Cad.Materials.Material and its kinds): the typed material data exchanged with the renderer.
using GlmSharp;

namespace Eltador.Cad.Materials;

public abstract class Material
{
    public string Name { get; set; }
}

public class DefaultMaterial : Material
{
    public AlbedoSettings Albedo { get; init; }
    public HeightSettings Height { get; init; }
    public FullReflectionSettings Reflection { get; init; }
    public TransparencySettings Transparency { get; init; }
}

public class GrassMaterial : Material
{
    public AlbedoSettings Albedo { get; init; }
    public HeightSettings Height { get; init; }
    public BasicReflectionSettings Reflection { get; init; }
    public GrassSettings GrassSettings { get; init; }

    /// <summary>The older form of GrassSettings.</summary>
    public StrawSettings Straw { get; init; }
}

public class FoliageMaterial : Material
{
    public AlbedoSettings Albedo { get; init; }
    public HeightSettings Height { get; init; }
    public BasicReflectionSettings Reflection { get; init; }
    public TransparencySettings Transparency { get; init; }
}

public class ClearcoatMaterial : Material
{
    public AlbedoSettings Albedo { get; init; }
    public HeightSettings Height { get; init; }
    public FullReflectionSettings Reflection { get; init; }
}

public class CarpetMaterial : Material
{
    public AlbedoSettings Albedo { get; init; }
    public HeightSettings Height { get; init; }
    public BasicReflectionSettings Reflection { get; init; }
    public CarpetSettings CarpetSettings { get; init; }

    /// <summary>The older form of CarpetSettings.</summary>
    public StrawSettings Straw { get; init; }
}

public class SelfIlluminatedMaterial : Material
{
    public AlbedoSettings Albedo { get; init; }
    public HeightSettings Height { get; init; }
    public BasicReflectionSettings Reflection { get; init; }
    public TransparencySettings Transparency { get; init; }
    public IlluminationSettings Illumination { get; init; }
}

public class GlassMaterial : Material
{
    public AlbedoSettings Albedo { get; init; }
    public HeightSettings Height { get; init; }
    public BasicReflectionSettings Reflection { get; init; }
    public AlphaTransparencySettings Transparency { get; init; }
}

/// <summary>
/// Water has no albedo, height or reflection sections; wind overrides are null when the renderer's
/// own wind is used.
/// </summary>
public class WaterMaterial : Material
{
    public double CausticsIntensity { get; init; }
    public dvec3 WaterColor { get; init; }
    public double WaveHeight { get; init; }
    public double WaveScale { get; init; }
    public WindSettings WindSettingsOverrides { get; init; }
}
