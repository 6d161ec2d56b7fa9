// Stand-in for the product's material textures (Eltador.Cad.Materials): image and video textures, their sources and transformations.
using GlmSharp;

namespace Eltador.Cad.Materials;

public abstract class Texture
{
}

public class ImageTexture : Texture
{
    public TextureSource ImageSource { get; init; }
    public double Brightness { get; init; }
    public bool IsInverted { get; init; }
    public Transformation Transformation { get; init; }

    /// <summary>Which channel of the image is read; settable because parsers pick it after looking at the file.</summary>
    public SlotSource Slot { get; set; }
}

public class VideoTexture : Texture
{
    public FilepathTextureSource VideoSource { get; init; }
    public TextureSource ThumbnailSource { get; init; }
    public double Brightness { get; init; }
    public bool IsInverted { get; init; }
    public Transformation Transformation { get; init; }
}

public abstract class TextureSource
{
}

public class FilepathTextureSource : TextureSource
{
    public string Filepath { get; init; }
}

public abstract class Transformation
{
    /// <summary>The older material API gave a texture its matrix directly; it is an explicit transformation in object coordinates.</summary>
    public static implicit operator Transformation(dmat3 transformation) => new ExplicitTransformation { Transformation = transformation };
}

/// <summary>
/// The texture follows the mapping of the object it is applied to.
/// </summary>
public class ImplicitTransformation : Transformation
{
}

/// <summary>
/// A 2D homogeneous texture transformation (column-major) in the given coordinate system.
/// </summary>
public class ExplicitTransformation : Transformation
{
    public dmat3 Transformation { get; init; }
    public WorldCoordinateSystemType WorldCoordinateSystemType { get; init; }

    public static implicit operator dmat3(ExplicitTransformation transformation) => transformation.Transformation;
}
