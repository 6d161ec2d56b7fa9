/*
 * Converts RhinoCommon transforms, points and vectors into GlmSharp types and back.
 * Single-precision Rhino types map to float GLM types, and double types to double ones. Matrices
 * keep the same row and column layout in both directions.
 */
using Rhino.Geometry;
using GlmSharp;

namespace Eltador.Rhino.Plugin.RenderingSync;

public static class GeometryExtensions
{
    public static dmat4 ToGlm(this Transform m)
    {
        // Every entry is divided by M33 and the last entry is set to 1, so the result is always
        // normalized; for example, M33 = 2 with M03 = 10 gives a translation of 5. If M33 is zero,
        // the divisions give infinity or NaN.
        var s = m.M33;
        return new (
            m.M00 / s, m.M10 / s, m.M20 / s, m.M30 / s,
            m.M01 / s, m.M11 / s, m.M21 / s, m.M31 / s,
            m.M02 / s, m.M12 / s, m.M22 / s, m.M32 / s,
            m.M03 / s, m.M13 / s, m.M23 / s, 1
        );
    }

    public static Transform ToTransform(this dmat4 transformation)
    {
        // Transposing first lets each GLM field copy straight into the Rhino field with the same
        // indices. No M33 normalization is applied here, so a matrix that went through ToGlm comes
        // back with M33 = 1.
        transformation = transformation.Transposed;
        return new Transform()
        {
            M00 = transformation.m00,
            M01 = transformation.m01,
            M02 = transformation.m02,
            M03 = transformation.m03,
            M10 = transformation.m10,
            M11 = transformation.m11,
            M12 = transformation.m12,
            M13 = transformation.m13,
            M20 = transformation.m20,
            M21 = transformation.m21,
            M22 = transformation.m22,
            M23 = transformation.m23,
            M30 = transformation.m30,
            M31 = transformation.m31,
            M32 = transformation.m32,
            M33 = transformation.m33
        };
    }

    public static vec3 ToGlm(this Point3f p)
    {
        return new vec3(p.X, p.Y, p.Z);
    }

    public static dvec3 ToGlm(this Point3d p)
    {
        return new dvec3(p.X, p.Y, p.Z);
    }

    public static vec3 ToGlm(this Vector3f v)
    {
        return new vec3(v.X, v.Y, v.Z);
    }

    public static dvec3 ToGlm(this Vector3d v)
    {
        return new dvec3(v.X, v.Y, v.Z);
    }

    public static vec2 ToGlm(this Point2f p)
    {
        return new vec2(p.X, p.Y);
    }
}
