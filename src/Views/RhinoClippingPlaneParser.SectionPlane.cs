/*
 * Turns a Rhino clipping plane object into a SectionPlane by passing its underlying plane and its
 * document's model unit system to the plane-based overload.
 */
using Eltador.Cad;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.Rendering;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Views;

public partial class RhinoClippingPlaneParser
{
    public SectionPlane ParseClippingPlane(ClippingPlaneObject? clippingPlane)
    {
        if (clippingPlane == null) return new NoSectionPlane();

        var nativeClippingPlane = ((PlaneSurface) clippingPlane.ClippingPlaneGeometry).Plane;
        return ParseClippingPlane(nativeClippingPlane, clippingPlane.Document.ModelUnitSystem);
    }
}
