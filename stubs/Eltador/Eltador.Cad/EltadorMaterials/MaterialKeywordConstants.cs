// Stand-in for the product's keyword presets (Eltador.Materials.MaterialKeywordConstants): the water kinds and the reflection
// of mirror, metal and clearcoat materials chosen by keywords in a material name.
using Eltador.Cad.Materials;
using GlmSharp;

namespace Eltador.Materials;

public static class MaterialKeywordConstants
{
    // Water presets are handed out as new instances because callers rename the material they get.
    public static WaterMaterial WaterMaterial => new WaterMaterial
    {
        Name = "Water",
        WaterColor = new dvec3(0.02, 0.12, 0.14),
        CausticsIntensity = 1.0,
        WaveHeight = 0.1,
        WaveScale = 1.0,
    };

    public static WaterMaterial OceanMaterial => new WaterMaterial
    {
        Name = "Ocean",
        WaterColor = new dvec3(0.01, 0.06, 0.12),
        CausticsIntensity = 0.5,
        WaveHeight = 0.6,
        WaveScale = 4.0,
    };

    public static WaterMaterial RiverMaterial => new WaterMaterial
    {
        Name = "River",
        WaterColor = new dvec3(0.04, 0.1, 0.06),
        CausticsIntensity = 0.8,
        WaveHeight = 0.05,
        WaveScale = 0.5,
    };

    public static FullReflectionSettings MirrorReflection { get; } = CreateReflection(1.0, 0.0);

    public static FullReflectionSettings MetalReflection { get; } = CreateReflection(1.0, 0.3);

    public static FullReflectionSettings ClearcoatReflection { get; } = CreateReflection(1.0, 0.5);

    private static FullReflectionSettings CreateReflection(double metallic, double roughness) => new FullReflectionSettings
    {
        Metallic = metallic,
        Specular = 0.5,
        Roughness = new PlainRoughnessSettings { Roughness = roughness },
    };
}
