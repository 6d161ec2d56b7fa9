using Eltador.Rhino.Plugin.Rendering;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Materials;

public static class RhinoUvwConverter
{
    /// <summary>
    /// Converts a Rhino Uvw transformation into a glm transformation.
    /// Ignores translation along Z axis as well as rotation along X and Y axis.
    /// </summary>
    public static GlmSharp.dmat3 ConvertRhinoUvwToGlm(Transform uvwTransform)
    {
        GlmSharp.dmat4 transform = uvwTransform.ToGlm();
        return new GlmSharp.dmat3(
            transform.m00, transform.m01, 0,
            transform.m10, transform.m11, 0,
            transform.m30, transform.m31, 1);
    }

    /// <summary>
    /// Converts a GLM transformation into a Rhino Uvw transformation.
    /// May result in an inprecise 3D transformation.
    /// </summary>
    public static Transform ConvertGlmToRhinoUvw(GlmSharp.dmat3 glmTransform)
    {
        Transform uvwTransform = new(1);
        
        GlmSharp.dmat3 transposed = glmTransform.Transposed;
        uvwTransform.M00 = transposed[0, 0];
        uvwTransform.M01 = transposed[0, 1];
        uvwTransform.M02 = transposed[0, 2];
        uvwTransform.M10 = transposed[1, 0];
        uvwTransform.M11 = transposed[1, 1];
        uvwTransform.M12 = transposed[1, 2];
        uvwTransform.M20 = transposed[2, 0];
        uvwTransform.M21 = transposed[2, 1];
        uvwTransform.M22 = transposed[2, 2];

        return uvwTransform;
    }
}
