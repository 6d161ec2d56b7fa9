// Stand-in for GlmSharp's dmat4: a 4x4 double matrix, column-major; field mCR is column C, row R.
namespace GlmSharp;

public struct dmat4
{
    public double m00, m01, m02, m03;
    public double m10, m11, m12, m13;
    public double m20, m21, m22, m23;
    public double m30, m31, m32, m33;

    /// <summary>The sixteen values in column-major order: column 0 first.</summary>
    public dmat4(
        double m00, double m01, double m02, double m03,
        double m10, double m11, double m12, double m13,
        double m20, double m21, double m22, double m23,
        double m30, double m31, double m32, double m33)
    {
        this.m00 = m00; this.m01 = m01; this.m02 = m02; this.m03 = m03;
        this.m10 = m10; this.m11 = m11; this.m12 = m12; this.m13 = m13;
        this.m20 = m20; this.m21 = m21; this.m22 = m22; this.m23 = m23;
        this.m30 = m30; this.m31 = m31; this.m32 = m32; this.m33 = m33;
    }

    /// <summary>The 3x3 block from <paramref name="m"/>, the rest from the identity.</summary>
    public dmat4(dmat3 m) : this(m.Column0, m.Column1, m.Column2)
    {
    }

    /// <summary>Three basis columns; the fourth column is (0, 0, 0, 1).</summary>
    public dmat4(dvec3 c0, dvec3 c1, dvec3 c2) : this(c0, c1, c2, dvec3.Zero)
    {
    }

    /// <summary>Three basis columns and a translation column; the bottom row is (0, 0, 0, 1).</summary>
    public dmat4(dvec3 c0, dvec3 c1, dvec3 c2, dvec3 c3) : this(
        c0.x, c0.y, c0.z, 0,
        c1.x, c1.y, c1.z, 0,
        c2.x, c2.y, c2.z, 0,
        c3.x, c3.y, c3.z, 1)
    {
    }

    public static dmat4 Identity => new dmat4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

    public static dmat4 Scale(double s) => new dmat4(s, 0, 0, 0, 0, s, 0, 0, 0, 0, s, 0, 0, 0, 0, 1);

    public static dmat4 Translate(double x, double y, double z) => new dmat4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1);

    public static dmat4 Translate(dvec3 v) => Translate(v.x, v.y, v.z);

    public dvec4 Column0 => new dvec4(m00, m01, m02, m03);
    public dvec4 Column1 => new dvec4(m10, m11, m12, m13);
    public dvec4 Column2 => new dvec4(m20, m21, m22, m23);
    public dvec4 Column3 => new dvec4(m30, m31, m32, m33);

    public dmat4 Transposed => new dmat4(
        m00, m10, m20, m30,
        m01, m11, m21, m31,
        m02, m12, m22, m32,
        m03, m13, m23, m33);

    /// <summary>
    /// The inverse by cofactors. Like GlmSharp, a singular matrix gives infinite or NaN entries.
    /// </summary>
    public dmat4 Inverse
    {
        get
        {
            // Rows of the matrix as a[row, col] to keep the cofactor formulas readable.
            double a00 = m00, a01 = m10, a02 = m20, a03 = m30;
            double a10 = m01, a11 = m11, a12 = m21, a13 = m31;
            double a20 = m02, a21 = m12, a22 = m22, a23 = m32;
            double a30 = m03, a31 = m13, a32 = m23, a33 = m33;

            double s0 = a00 * a11 - a10 * a01;
            double s1 = a00 * a12 - a10 * a02;
            double s2 = a00 * a13 - a10 * a03;
            double s3 = a01 * a12 - a11 * a02;
            double s4 = a01 * a13 - a11 * a03;
            double s5 = a02 * a13 - a12 * a03;
            double c5 = a22 * a33 - a32 * a23;
            double c4 = a21 * a33 - a31 * a23;
            double c3 = a21 * a32 - a31 * a22;
            double c2 = a20 * a33 - a30 * a23;
            double c1 = a20 * a32 - a30 * a22;
            double c0 = a20 * a31 - a30 * a21;

            double inv = 1.0 / (s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0);

            // b[row, col] of the inverse.
            double b00 = (a11 * c5 - a12 * c4 + a13 * c3) * inv;
            double b01 = (-a01 * c5 + a02 * c4 - a03 * c3) * inv;
            double b02 = (a31 * s5 - a32 * s4 + a33 * s3) * inv;
            double b03 = (-a21 * s5 + a22 * s4 - a23 * s3) * inv;
            double b10 = (-a10 * c5 + a12 * c2 - a13 * c1) * inv;
            double b11 = (a00 * c5 - a02 * c2 + a03 * c1) * inv;
            double b12 = (-a30 * s5 + a32 * s2 - a33 * s1) * inv;
            double b13 = (a20 * s5 - a22 * s2 + a23 * s1) * inv;
            double b20 = (a10 * c4 - a11 * c2 + a13 * c0) * inv;
            double b21 = (-a00 * c4 + a01 * c2 - a03 * c0) * inv;
            double b22 = (a30 * s4 - a31 * s2 + a33 * s0) * inv;
            double b23 = (-a20 * s4 + a21 * s2 - a23 * s0) * inv;
            double b30 = (-a10 * c3 + a11 * c1 - a12 * c0) * inv;
            double b31 = (a00 * c3 - a01 * c1 + a02 * c0) * inv;
            double b32 = (-a30 * s3 + a31 * s1 - a32 * s0) * inv;
            double b33 = (a20 * s3 - a21 * s1 + a22 * s0) * inv;

            return new dmat4(
                b00, b10, b20, b30,
                b01, b11, b21, b31,
                b02, b12, b22, b32,
                b03, b13, b23, b33);
        }
    }

    public static dvec4 operator *(dmat4 m, dvec4 v) => new dvec4(
        m.m00 * v.x + m.m10 * v.y + m.m20 * v.z + m.m30 * v.w,
        m.m01 * v.x + m.m11 * v.y + m.m21 * v.z + m.m31 * v.w,
        m.m02 * v.x + m.m12 * v.y + m.m22 * v.z + m.m32 * v.w,
        m.m03 * v.x + m.m13 * v.y + m.m23 * v.z + m.m33 * v.w);

    public static dmat4 operator *(dmat4 a, dmat4 b)
    {
        dvec4 c0 = a * b.Column0, c1 = a * b.Column1, c2 = a * b.Column2, c3 = a * b.Column3;
        return new dmat4(
            c0.x, c0.y, c0.z, c0.w,
            c1.x, c1.y, c1.z, c1.w,
            c2.x, c2.y, c2.z, c2.w,
            c3.x, c3.y, c3.z, c3.w);
    }
}
