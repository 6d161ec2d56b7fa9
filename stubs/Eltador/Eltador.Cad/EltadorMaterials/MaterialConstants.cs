// Stand-in for the product's material defaults (Eltador.Materials.MaterialConstants): fallback colours, wind direction, preview and material.
using Eltador.Cad.Materials;
using GlmSharp;

namespace Eltador.Materials;

public static class MaterialConstants
{
    /// <summary>Linear mid grey.</summary>
    public static dvec3 AlbedoColorFallback => new dvec3(0.5, 0.5, 0.5);

    /// <summary>White, the neutral tint.</summary>
    public static dvec3 TintColorFallback => new dvec3(1, 1, 1);

    public static dvec3 EmissiveColorFallback => new dvec3(1, 1, 1);

    /// <summary>A gentle wind along +X; see WaterParamsHelper for the encoding.</summary>
    public static dvec2 WindDirectionFallback => new dvec2(0.5, 0);

    public static MaterialPreview FallbackMaterialPreview => new MaterialPreview
    {
        MaterialType = MaterialType.Default,
        Color = AlbedoColorFallback,
    };

    /// <summary>
    /// A plain grey, opaque, non-metallic material, used when a material cannot be read.
    /// </summary>
    public static Material CreateFallbackMaterial(string name)
    {
        return new DefaultMaterial
        {
            Name = name,
            Albedo = new ColorAlbedoSettings { Color = AlbedoColorFallback },
            Reflection = new FullReflectionSettings
            {
                Metallic = 0,
                Specular = 0.5,
                Roughness = new PlainRoughnessSettings { Roughness = 0.9 },
            },
        };
    }
}
