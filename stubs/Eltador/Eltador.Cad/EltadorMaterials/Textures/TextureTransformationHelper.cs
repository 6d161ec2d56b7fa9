// Stand-in for the product's texture transformation helper (Eltador.Materials.Textures.TextureTransformationHelper): a texture
// transformation is a 2D homogeneous dmat3 (column-major) whose first two columns are the texture's rotated edges, so their
// lengths are the texture's width and height.
using GlmSharp;

namespace Eltador.Materials.Textures;

public static class TextureTransformationHelper
{
    public static DecomposedTransformation DecomposeTransformation(this dmat3 transformation)
    {
        return new DecomposedTransformation
        {
            Width = Math.Sqrt(transformation.m00 * transformation.m00 + transformation.m01 * transformation.m01),
            Height = Math.Sqrt(transformation.m10 * transformation.m10 + transformation.m11 * transformation.m11),
            RotationAngle = Math.Atan2(transformation.m01, transformation.m00),
        };
    }

    /// <summary>
    /// The inverse of DecomposeTransformation; the rotation is in radians.
    /// </summary>
    public static dmat3 GetTransformationDouble(double width, double height, double rotation)
    {
        var cos = Math.Cos(rotation);
        var sin = Math.Sin(rotation);
        return new dmat3(
            new dvec3(width * cos, width * sin, 0),
            new dvec3(-height * sin, height * cos, 0),
            new dvec3(0, 0, 1));
    }
}

public class DecomposedTransformation
{
    public double Width { get; init; }
    public double Height { get; init; }

    /// <summary>Radians.</summary>
    public double RotationAngle { get; init; }
}
