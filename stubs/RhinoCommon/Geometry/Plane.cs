// Stand-in for RhinoCommon's plane and bounding box structs (Rhino.Geometry.Plane, BoundingBox).
namespace Rhino.Geometry;

public struct Plane
{
	/// <summary>
	/// This stub keeps only the origin and the unitized normal, unlike RhinoCommon's Plane, which
	/// also builds X and Y axes from the normal.
	/// </summary>
	public Plane(Point3d origin, Vector3d normal)
	{
		normal.Unitize();
		Origin = origin;
		Normal = normal;
	}

	public Point3d Origin { get; set; }
	public Vector3d Normal { get; set; }
}

public struct BoundingBox
{
	public BoundingBox(Point3d min, Point3d max)
	{
		Min = min;
		Max = max;
	}

	/// <summary>Min greater than Max: no point inside, not valid.</summary>
	public static BoundingBox Empty => new(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));

	public Point3d Min { get; set; }
	public Point3d Max { get; set; }

	public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

	public void Union(Point3d point)
	{
		if (!IsValid)
		{
			Min = Max = point;
			return;
		}
		Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
		Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
	}

	public void Union(BoundingBox other)
	{
		if (!other.IsValid)
			return;
		Union(other.Min);
		Union(other.Max);
	}
}
