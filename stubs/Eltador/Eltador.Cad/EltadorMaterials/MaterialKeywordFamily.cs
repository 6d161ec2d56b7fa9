// Stand-in for the product's material keyword families (Eltador.Materials.MaterialKeywordFamily): the keywords recognised in
// material names and the family groups (…Family) that decide how a named material is converted.
namespace Eltador.Materials;

public enum MaterialKeywordFamily
{
    None,

    WaterFamily,
    FoliageFamily,
    GrassFamily,
    MirrorFamily,
    MetalFamily,
    FrostedGlassFamily,
    ClearcoatFamily,
    CarpetFamily,

    Water,
    Grass,
    Carpet,
    Aluminium,
    Asphalt,
    Brick,
    Brass,
    Bronze,
    Concrete,
    Copper,
    Glass,
    Gold,
    Ice,
    Metal,
    Plastic,
    Silver,
    Steel,
    Titanium,

    // Family names of the older material API.
    Folliage,
    Mirror,
    FrostedGlass,
    Clearcoat,
}
