/*
 * Converts clipping plane objects into plane vectors that hold the rotated normal in xyz and the
 * distance in meters in w. Each object yields one plane, or two when depth is enabled. The second
 * plane lies at the depth along the normal and faces the opposite way, so the pair bounds a slab.
 */
using System.Collections.Generic;
using System.Linq;
using Eltador.Cad;
using Eltador.Cad.Base;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.RenderingSync;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render.ChangeQueue;

namespace Eltador.Rhino.Plugin.Views
{
	public partial class RhinoClippingPlaneParser
	{
		public dvec4 ParseNativePlaneToEltadorPlane(Plane nativeSectionPlane, UnitSystem modelUnitSystem)
		{
			// define the plane's distance in unit
			double unit = RhinoMath.UnitScale(modelUnitSystem, UnitSystem.Meters);
			dvec3 objectOrigin = nativeSectionPlane.Origin.ToGlm();
			// The normal is negated before the distance is taken. For an origin of (0, 0, 2000) mm
			// and a normal of (0, 0, 1), the distance is -2000 × 0.001 = -2.
			dvec3 objectNormal = -nativeSectionPlane.Normal.ToGlm();
			double distance = dvec3.Dot(objectOrigin, objectNormal) * unit;
			// Only the normal is rotated. The distance was already computed from the unrotated
			// origin and normal.
			objectNormal = RhinoGeometryParser.WorldRotation * objectNormal;
			return new dvec4(objectNormal.x, objectNormal.y, objectNormal.z, distance);
		}

		public dvec4[] ParseClippingPlane(ClippingPlane clippingPlane, RhinoDoc rhinoDoc)
		{
			var docObject = rhinoDoc.Objects.FindId(clippingPlane.Id);
			// The id must belong to a clipping plane object in this document, because the result
			// of the lookup is cast directly.
			return ParseClippingPlaneObject((ClippingPlaneObject)docObject, rhinoDoc);
		}

		public dvec4[] ParseClippingPlaneObject(ClippingPlaneObject clippingPlaneObject, RhinoDoc rhinoDoc)
		{
			List<dvec4> retList = new List<dvec4>();
			var clippingPlaneSurface = clippingPlaneObject.ClippingPlaneGeometry;
			var plane = clippingPlaneObject.ClippingPlaneGeometry.Plane;

			retList.Add(ParseNativePlaneToEltadorPlane(plane, rhinoDoc.ModelUnitSystem));

			if (clippingPlaneSurface.PlaneDepthEnabled)
			{
				var depthPlane = ReverseDepthPlane(clippingPlaneSurface.PlaneDepth, plane);
				retList.Add(ParseNativePlaneToEltadorPlane(depthPlane, rhinoDoc.ModelUnitSystem));
			}

			return retList.ToArray();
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

		static Plane ReverseDepthPlane(double depth, Plane originalClippingPlane)
		{
			// The origin moves along the normal by the depth, and the normal is flipped. A plane
			// at z = 0 facing +z with depth 5 gives a plane at z = 5 facing -z.
			var newOrigin = originalClippingPlane.Origin + (originalClippingPlane.Normal * depth);
			return new Plane(newOrigin, -originalClippingPlane.Normal);
		}
	}
}
