// Stand-in for RhinoCommon's document render settings (Rhino.Render.RenderSettings) and ground plane (Rhino.Render.GroundPlane).
namespace Rhino.Render;

public class RenderSettings
{
	/// <summary>Null when the document has no ground plane settings.</summary>
	public GroundPlane GroundPlane { get; internal set; } = new();
}

public class GroundPlane
{
	/// <summary>True when Rhino places the plane at the bottom of the scene itself.</summary>
	public bool AutoAltitude { get; set; } = true;

	/// <summary>Height in model units.</summary>
	public double Altitude { get; set; }
}
