// Stand-in for RhinoCommon's point and vector structs (Rhino.Geometry.Point3d, Vector3d, Point3f, Vector3f, Point2f, Vector2d): plain value math.
namespace Rhino.Geometry;

public struct Point3d
{
	public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
	public Point3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }

	public static Point3d Origin => new(0, 0, 0);

	public double X { get; set; }
	public double Y { get; set; }
	public double Z { get; set; }

	public static Point3d operator +(Point3d point, Vector3d vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
	public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}

public struct Vector3d
{
	public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

	public double X { get; set; }
	public double Y { get; set; }
	public double Z { get; set; }

	/// <summary>
	/// Squares components directly, so (1e200,0,0) overflows to infinity and Unitize then gives
	/// 0,0,0 and true; RhinoCommon scales by the largest component first and returns 1e200 here.
	/// </summary>
	public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

	public bool Unitize()
	{
		var length = Length;
		if (length <= 0 || double.IsNaN(length))
			return false;
		X /= length; Y /= length; Z /= length;
		return true;
	}

	public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
		new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

	public static Vector3d operator *(Vector3d vector, double factor) => new(vector.X * factor, vector.Y * factor, vector.Z * factor);
	public static Vector3d operator -(Vector3d vector) => new(-vector.X, -vector.Y, -vector.Z);

	public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Point3f
{
	public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

	public float X { get; set; }
	public float Y { get; set; }
	public float Z { get; set; }
}

public struct Vector3f
{
	public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }

	public float X { get; set; }
	public float Y { get; set; }
	public float Z { get; set; }
}

public struct Point2f
{
	public Point2f(float x, float y) { X = x; Y = y; }

	public float X { get; set; }
	public float Y { get; set; }
}

public struct Vector2d
{
	public Vector2d(double x, double y) { X = x; Y = y; }

	public double X { get; set; }
	public double Y { get; set; }

	public override string ToString() => FormattableString.Invariant($"{X},{Y}");
}
