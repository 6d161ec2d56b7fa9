// Stand-in for RhinoCommon's geometry base (Rhino.Geometry.GeometryBase): copies and bounding boxes; user strings come from CommonObject.
namespace Rhino.Geometry;

public abstract class GeometryBase : Runtime.CommonObject
{
	public GeometryBase Duplicate()
	{
		var copy = (GeometryBase)CopyWithUserStrings();
		copy.CopyContentFrom(this);
		return copy;
	}

	/// <summary>Deep-copies the content lists a memberwise clone would share.</summary>
	private protected virtual void CopyContentFrom(GeometryBase source) { }

	/// <summary>Applies the transformation to the geometry itself.</summary>
	public virtual bool Transform(Transform xform) => false;

	internal static Vector3d TransformVector(Transform t, Vector3d v) => new(
		t.M00 * v.X + t.M01 * v.Y + t.M02 * v.Z,
		t.M10 * v.X + t.M11 * v.Y + t.M12 * v.Z,
		t.M20 * v.X + t.M21 * v.Y + t.M22 * v.Z);

	/// <summary>Box of the geometry after applying xform; BoundingBox.Empty when it has no extent.</summary>
	public virtual BoundingBox GetBoundingBox(Transform xform) => BoundingBox.Empty;
}
