// Stand-in for GlmSharp's dvec4: a four-component double vector (homogeneous points, planes, windows).
namespace GlmSharp;

public struct dvec4
{
    public double x;
    public double y;
    public double z;
    public double w;

    public dvec4(double x, double y, double z, double w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public dvec4(dvec3 xyz, double w) : this(xyz.x, xyz.y, xyz.z, w)
    {
    }

    public dvec3 xyz => new dvec3(x, y, z);

    public static dvec4 operator *(dvec4 v, double s) => new dvec4(v.x * s, v.y * s, v.z * s, v.w * s);
}
