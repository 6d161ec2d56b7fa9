// Stand-in for GlmSharp's dvec3: a three-component double vector (points, directions, linear colours).
namespace GlmSharp;

public struct dvec3 : IEquatable<dvec3>
{
    public double x;
    public double y;
    public double z;

    public dvec3(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static dvec3 Zero => new dvec3(0, 0, 0);
    public static dvec3 UnitX => new dvec3(1, 0, 0);
    public static dvec3 UnitY => new dvec3(0, 1, 0);
    public static dvec3 UnitZ => new dvec3(0, 0, 1);

    // Colour names of the components.
    public double r => x;
    public double g => y;
    public double b => z;

    public double Length => Math.Sqrt(x * x + y * y + z * z);

    // Like GlmSharp, a zero vector gives NaN components.
    public dvec3 Normalized => this / Length;

    public static double Dot(dvec3 a, dvec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static dvec3 Cross(dvec3 a, dvec3 b) => new dvec3(
        a.y * b.z - a.z * b.y,
        a.z * b.x - a.x * b.z,
        a.x * b.y - a.y * b.x);

    public static dvec3 operator -(dvec3 v) => new dvec3(-v.x, -v.y, -v.z);
    public static dvec3 operator +(dvec3 a, dvec3 b) => new dvec3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static dvec3 operator /(dvec3 v, double s) => new dvec3(v.x / s, v.y / s, v.z / s);

    public static bool operator ==(dvec3 a, dvec3 b) => a.Equals(b);
    public static bool operator !=(dvec3 a, dvec3 b) => !a.Equals(b);

    public bool Equals(dvec3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
    public override bool Equals(object? obj) => obj is dvec3 other && Equals(other);
    public override int GetHashCode() => ((x.GetHashCode() * 397) ^ y.GetHashCode()) * 397 ^ z.GetHashCode();
}
