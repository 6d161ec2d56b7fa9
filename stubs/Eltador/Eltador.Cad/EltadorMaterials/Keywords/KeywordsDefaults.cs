// Stand-in for the product's keyword presets for grass and carpet (Eltador.Materials.Keywords): heights in metres.
using Eltador.Cad.Materials;

namespace Eltador.Materials.Keywords;

public static class GrassSettingsKeywordsDefaults
{
    public static GrassSettings DefaultSettings { get; } = new GrassSettings { Height = 0.08, HeightVariation = 0.03 };
    public static GrassSettings ShortGrassSettings { get; } = new GrassSettings { Height = 0.03, HeightVariation = 0.01 };
    public static GrassSettings TallGrassSettings { get; } = new GrassSettings { Height = 0.25, HeightVariation = 0.08 };
    public static GrassSettings WildGrassSettings { get; } = new GrassSettings { Height = 0.15, HeightVariation = 0.12 };
}

public static class CarpetSettingsKeywordsDefaults
{
    public static CarpetSettings DefaultCarpetSettings { get; } = new CarpetSettings { Height = 0.006, HeightVariation = 0.002 };
    public static CarpetSettings LongCarpetSettings { get; } = new CarpetSettings { Height = 0.025, HeightVariation = 0.008 };
}
