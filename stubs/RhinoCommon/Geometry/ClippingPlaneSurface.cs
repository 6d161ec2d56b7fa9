// Stand-in for RhinoCommon's plane surfaces (Rhino.Geometry.PlaneSurface, ClippingPlaneSurface): the plane, the optional depth, the viewports it clips.
namespace Rhino.Geometry;

public class PlaneSurface : GeometryBase
{
	public PlaneSurface(Plane plane)
	{
		Plane = plane;
	}

	public Plane Plane { get; set; }

	public override bool Transform(Transform xform)
	{
		// This stub builds the new plane from the transformed origin and normal alone. Rhino
		// transforms the plane's whole frame.
		Plane = new Plane(xform * Plane.Origin, TransformVector(xform, Plane.Normal));
		return true;
	}
}

public class ClippingPlaneSurface : PlaneSurface
{
	private List<Guid> _viewportIds = new();

	public ClippingPlaneSurface(Plane plane) : base(plane) { }

	public bool Enabled { get; set; } = true;
	public bool PlaneDepthEnabled { get; set; }
	public double PlaneDepth { get; set; }

	public Guid[] ViewportIds() => _viewportIds.ToArray();

	public bool AddClipViewport(Guid viewportId)
	{
		if (_viewportIds.Contains(viewportId))
			return false;
		_viewportIds.Add(viewportId);
		return true;
	}

	private protected override void CopyContentFrom(GeometryBase source)
	{
		_viewportIds = new List<Guid>(((ClippingPlaneSurface)source)._viewportIds);
	}
}
