using Eltador.Rhino.Plugin.Rendering;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Materials;

public static partial class RhinoUvwConverter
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
}
