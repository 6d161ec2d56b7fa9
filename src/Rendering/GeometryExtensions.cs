/*
 * Converts between RhinoCommon transforms, points and vectors and GlmSharp matrices and vectors.
 * Row and column meaning is kept, so a Rhino transform and its dmat4 act the same on a point.
 */
using System;
using GlmSharp;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Rendering
{
    public static class GeometryExtensions
    {
        #region Public Methods

        public static dmat4 ToGlm(this Transform m)
        {
            // Every entry is divided by M33, so the result has 1 in its corner. For example, M33 =
            // 2 with M03 = 10 gives a translation of 5.
            var scale = m.M33;
            // GlmSharp's constructor takes columns in order, so each group of four arguments is
            // one Rhino column, rows 0 to 3.
            return new dmat4(m.M00 / scale, m.M10 / scale, m.M20 / scale, m.M30 / scale,
                m.M01 / scale, m.M11 / scale, m.M21 / scale, m.M31 / scale,
                m.M02 / scale, m.M12 / scale, m.M22 / scale, m.M32 / scale,
                m.M03 / scale, m.M13 / scale, m.M23 / scale, 1.0f);
        }

        public static Transform ToTransform(this dmat4 transformation)
        {
            // Transposing first lines up GlmSharp's column-row field names with Rhino's row-column
            // names, so mXY copies straight into MXY. This direction does no M33 normalisation.
            transformation = transformation.Transposed;
            return new Transform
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

        // ----------------------------------
        // Convert Rhino.Geometry types to the corresponding GlmSharp types
        // ----------------------------------

        public static vec3 ToGlm(this Point3f p) => new vec3(p.X, p.Y, p.Z);

        public static dvec3 ToGlm(this Point3d p) => new dvec3(p.X, p.Y, p.Z);

        public static vec3 ToGlm(this Vector3f v) => new vec3(v.X, v.Y, v.Z);

        public static dvec3 ToGlm(this Vector3d v) => new dvec3(v.X, v.Y, v.Z);

        public static vec2 ToGlm(this Point2f p) => new vec2(p.X, p.Y);

        // ----------------------------------

        #endregion Public Methods
    }
}
