// Stand-in for RhinoCommon's geometry base (Rhino.Geometry.GeometryBase): user strings, copies and bounding boxes.
namespace Rhino.Geometry;

public abstract class GeometryBase
{
	internal Dictionary<string, string> UserStrings { get; private set; } = new();

	public string GetUserString(string key) => UserStrings.TryGetValue(key, out var value) ? value : null;

	/// <summary>A null value removes the key.</summary>
	public bool SetUserString(string key, string value)
	{
		if (string.IsNullOrEmpty(key))
			return false;
		if (value == null)
			UserStrings.Remove(key);
		else
			UserStrings[key] = value;
		return true;
	}

	public GeometryBase Duplicate()
	{
		var copy = (GeometryBase)MemberwiseClone();
		copy.UserStrings = new Dictionary<string, string>(UserStrings);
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
