// Stand-in for GlmSharp's dquat: a double quaternion (x, y, z vector part, w scalar part) for rotations.
namespace GlmSharp;

public struct dquat
{
    public double x;
    public double y;
    public double z;
    public double w;

    public dquat(double x, double y, double z, double w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    /// <summary>The rotation of an orthonormal matrix, as a unit quaternion.</summary>
    public static dquat FromMat3(dmat3 m)
    {
        // R(row, col) = m.m{col}{row}.
        double trace = m.m00 + m.m11 + m.m22;
        if (trace > 0)
        {
            double s = Math.Sqrt(trace + 1.0) * 2; // s = 4w
            return new dquat((m.m12 - m.m21) / s, (m.m20 - m.m02) / s, (m.m01 - m.m10) / s, 0.25 * s);
        }
        if (m.m00 > m.m11 && m.m00 > m.m22)
        {
            double s = Math.Sqrt(1.0 + m.m00 - m.m11 - m.m22) * 2; // s = 4x
            return new dquat(0.25 * s, (m.m10 + m.m01) / s, (m.m20 + m.m02) / s, (m.m12 - m.m21) / s);
        }
        if (m.m11 > m.m22)
        {
            double s = Math.Sqrt(1.0 + m.m11 - m.m00 - m.m22) * 2; // s = 4y
            return new dquat((m.m10 + m.m01) / s, 0.25 * s, (m.m21 + m.m12) / s, (m.m20 - m.m02) / s);
        }
        {
            double s = Math.Sqrt(1.0 + m.m22 - m.m00 - m.m11) * 2; // s = 4z
            return new dquat((m.m20 + m.m02) / s, (m.m21 + m.m12) / s, 0.25 * s, (m.m01 - m.m10) / s);
        }
    }

    /// <summary>The rotation matrix of this (unit) quaternion.</summary>
    public dmat3 ToMat3 => new dmat3(
        1 - 2 * (y * y + z * z), 2 * (x * y + z * w), 2 * (x * z - y * w),
        2 * (x * y - z * w), 1 - 2 * (x * x + z * z), 2 * (y * z + x * w),
        2 * (x * z + y * w), 2 * (y * z - x * w), 1 - 2 * (x * x + y * y));
}
