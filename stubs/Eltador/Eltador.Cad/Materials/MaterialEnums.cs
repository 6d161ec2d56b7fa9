// Stand-in for the product's material enumerations (Eltador.Cad.Materials).
namespace Eltador.Cad.Materials;

public enum MaterialType
{
    Default,
    Grass,
    Water,
    Foliage,
    Clearcoat,
    Carpet,
    Glass,
    SelfIlluminated,
}

public enum SlotSource
{
    Custom,
    Alpha,
    Luminance,
    DiffuseAlpha,
    ExplicitColor,

    // Names of the older material API.
    Normal,
    Mask,
    MaskAlphaChannel,
}

/// <summary>
/// Stored as int in render materials, so the order is part of the file format.
/// </summary>
public enum WorldCoordinateSystemType
{
    Object,
    World,
    Camera,
    SceneObject,
    WorldXy,
    Meters,
    CuboidCoords,
    PlaneCoords,
    SphereCoords,
}

public enum TextureSourceOption
{
    Normal,
}

public enum TextureTransformationUnit
{
    Inches,
}

public enum MaterialImportResult
{
    Replaced,
    New,
}
