// Stand-in for RhinoCommon's light geometry (Rhino.Geometry.Light, LightStyle): point, spot, directional, linear and rectangular lights.
using System.Drawing;

namespace Rhino.Geometry;

public class Light : GeometryBase
{
	public Guid Id { get; set; } = Guid.NewGuid();
	public string Name { get; set; } = "";
	public bool IsEnabled { get; set; } = true;
	/// <summary>0..1.</summary>
	public double Intensity { get; set; } = 1.0;
	public Color Diffuse { get; set; } = Color.White;
	public LightStyle LightStyle { get; set; } = LightStyle.WorldPoint;
	public Point3d Location { get; set; }
	public Vector3d Direction { get; set; } = new(0, 0, -1);
	/// <summary>Edge vector of linear and rectangular lights.</summary>
	public Vector3d Length { get; set; }
	/// <summary>Second edge vector of rectangular lights.</summary>
	public Vector3d Width { get; set; }
	public double SpotAngleRadians { get; set; } = Math.PI / 4;

	public bool IsPointLight => LightStyle is LightStyle.WorldPoint or LightStyle.CameraPoint;
	public bool IsSpotLight => LightStyle is LightStyle.WorldSpot or LightStyle.CameraSpot;
	public bool IsLinearLight => LightStyle == LightStyle.WorldLinear;
	public bool IsRectangularLight => LightStyle == LightStyle.WorldRectangular;

	public bool IsValid =>
		LightStyle != LightStyle.None
		&& (!IsSpotLight || SpotAngleRadians > 0 && SpotAngleRadians < Math.PI / 2)
		&& (!IsLinearLight && !IsRectangularLight || Length.Length > 0)
		&& (!IsRectangularLight || Width.Length > 0);

	public override bool Transform(Transform xform)
	{
		Location = xform * Location;
		Direction = TransformVector(xform, Direction);
		Length = TransformVector(xform, Length);
		Width = TransformVector(xform, Width);
		return true;
	}

	public override BoundingBox GetBoundingBox(Transform xform)
	{
		// This stub's box holds only the location point, even for linear and rectangular lights.
		// Rhino's box for those lights spans their Length and Width edges.
		var box = BoundingBox.Empty;
		box.Union(xform * Location);
		return box;
	}
}

public enum LightStyle
{
	None = 0,
	CameraPoint = 5,
	CameraSpot = 6,
	WorldDirectional = 7,
	WorldPoint = 8,
	WorldSpot = 9,
	WorldLinear = 11,
	WorldRectangular = 12,
}
