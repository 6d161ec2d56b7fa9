// Stand-in for the product's math helpers (Eltador.Calculator): angle units, rotations between frames, field of view.
using GlmSharp;

namespace Eltador;

public static class Calculator
{
    public static double DegreeToRadian(double degree) => degree * Math.PI / 180.0;

    public static double RadianToDegree(double radian) => radian * 180.0 / Math.PI;

    /// <summary>
    /// Re-expresses the orientation <paramref name="q"/> in the frame that <paramref name="rotation"/> maps into:
    /// the result is rotation * q * rotation⁻¹ (rotation is orthonormal, so its inverse is its transpose).
    /// Calling it again with the transposed rotation gives <paramref name="q"/> back.
    /// </summary>
    public static dquat RotateQuat(dquat q, dmat3 rotation) =>
        dquat.FromMat3(rotation * q.ToMat3 * rotation.Transposed);

    /// <summary>
    /// Orientation in the Y-up frame: yaw about +Y, then pitch about +X, then roll about +Z (applied to the local
    /// frame in that order). With all angles 0 the local -Z axis looks forward along world -Z.
    /// </summary>
    public static dquat FromEulerAngles(double yaw, double pitch, double roll)
    {
        double cy = Math.Cos(yaw), sy = Math.Sin(yaw);
        double cp = Math.Cos(pitch), sp = Math.Sin(pitch);
        double cr = Math.Cos(roll), sr = Math.Sin(roll);
        var aboutY = new dmat3(cy, 0, -sy, 0, 1, 0, sy, 0, cy);
        var aboutX = new dmat3(1, 0, 0, 0, cp, sp, 0, -sp, cp);
        var aboutZ = new dmat3(cr, sr, 0, -sr, cr, 0, 0, 0, 1);
        return dquat.FromMat3(aboutY * aboutX * aboutZ);
    }

    /// <summary>Vertical field of view (radians) for a horizontal one and an aspect ratio of width / height.</summary>
    public static double FovHorizontalToVertical(double horizontalFov, double aspectRatio) =>
        2 * Math.Atan(Math.Tan(horizontalFov / 2) / aspectRatio);

    /// <summary>
    /// A vector that is not parallel to <paramref name="v"/>, to cross with it: the up axis +Z, or +X when
    /// <paramref name="v"/> points (nearly) up or down.
    /// </summary>
    public static dvec3 GetNonParallelVector(dvec3 v)
    {
        var length = v.Length;
        return length > 0 && Math.Abs(v.z / length) > 0.9 ? dvec3.UnitX : dvec3.UnitZ;
    }
}
