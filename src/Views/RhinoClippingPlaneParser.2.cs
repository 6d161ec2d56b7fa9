using Eltador.Cad;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.Rendering;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Views;

public class RhinoClippingPlaneParser
{
    public SectionPlane ParseClippingPlane(ClippingPlaneObject? clippingPlane)
    {
        if (clippingPlane == null) return new NoSectionPlane();

        var nativeClippingPlane = ((PlaneSurface) clippingPlane.ClippingPlaneGeometry).Plane;
        return ParseClippingPlane(nativeClippingPlane, clippingPlane.Document.ModelUnitSystem);
    }

    public SectionPlane ParseClippingPlane(Plane nativeClippingPlane, UnitSystem modelUnitSystem)
    {
        var unitScale = RhinoMath.UnitScale(modelUnitSystem, UnitSystem.Meters);
        var nativePosition = nativeClippingPlane.Origin.ToGlm();
        var normal = -nativeClippingPlane.Normal.ToGlm();

        var dist = dvec3.Dot(nativePosition, normal) * unitScale;

        normal = RhinoGeometryParser.WorldRotation * normal;

        var sectionPlane = new dvec4(normal.x, normal.y, normal.z, dist);
        return new ExplicitSectionPlane{SectionPlane = sectionPlane};
    }
}
