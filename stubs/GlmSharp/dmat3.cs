// Stand-in for GlmSharp's dmat3: a 3x3 double matrix, column-major; field mCR is column C, row R.
namespace GlmSharp;

public struct dmat3
{
    public double m00, m01, m02;
    public double m10, m11, m12;
    public double m20, m21, m22;

    /// <summary>The nine values in column-major order: column 0 first.</summary>
    public dmat3(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22)
    {
        this.m00 = m00; this.m01 = m01; this.m02 = m02;
        this.m10 = m10; this.m11 = m11; this.m12 = m12;
        this.m20 = m20; this.m21 = m21; this.m22 = m22;
    }

    /// <summary>The three columns.</summary>
    public dmat3(dvec3 c0, dvec3 c1, dvec3 c2)
        : this(c0.x, c0.y, c0.z, c1.x, c1.y, c1.z, c2.x, c2.y, c2.z)
    {
    }

    public static dmat3 Identity => new dmat3(1, 0, 0, 0, 1, 0, 0, 0, 1);

    public dvec3 Column0 => new dvec3(m00, m01, m02);
    public dvec3 Column1 => new dvec3(m10, m11, m12);
    public dvec3 Column2 => new dvec3(m20, m21, m22);

    public dmat3 Transposed => new dmat3(m00, m10, m20, m01, m11, m21, m02, m12, m22);

    /// <summary>Element at column <paramref name="col"/>, row <paramref name="row"/>.</summary>
    public double this[int col, int row]
    {
        // Only a getter here, so elements can be read but not written through the indexer;
        // GlmSharp's dmat3 indexer can also set the element at the given column and row.
        get
        {
            switch (col * 3 + row)
            {
                case 0: return m00;
                case 1: return m01;
                case 2: return m02;
                case 3: return m10;
                case 4: return m11;
                case 5: return m12;
                case 6: return m20;
                case 7: return m21;
                case 8: return m22;
                default: throw new ArgumentOutOfRangeException(nameof(col));
            }
        }
    }

    public static dvec3 operator *(dmat3 m, dvec3 v) => new dvec3(
        m.m00 * v.x + m.m10 * v.y + m.m20 * v.z,
        m.m01 * v.x + m.m11 * v.y + m.m21 * v.z,
        m.m02 * v.x + m.m12 * v.y + m.m22 * v.z);

    public static dmat3 operator *(dmat3 a, dmat3 b) => new dmat3(a * b.Column0, a * b.Column1, a * b.Column2);
}
