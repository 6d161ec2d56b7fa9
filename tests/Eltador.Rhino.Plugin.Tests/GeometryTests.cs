/*
 * Checks two conversions into the renderer's frame. A host transform becomes a GlmSharp matrix
 * divided through by its M33 and converts back. A clipping plane becomes a Y-up plane vector whose
 * distance is given in metres.
 */
using Eltador.Rhino.Plugin.RenderingSync;
using Eltador.Rhino.Plugin.Views;
using GlmSharp;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Eltador.Rhino.Plugin.Tests;

public class GeometryTests
{
	[Fact]
	public void TransformGoesToGlmNormalizedAndComesBack()
	{
		// Uniform scale 2, translation (10, -4, 6) and M33 = 2, so every entry is doubled. The
		// point (1, 1, 1) maps to ((2+10)/2, (2-4)/2, (2+6)/2) = (6, -1, 4) with w = 1.
		var transform = new Transform { M00 = 2, M11 = 2, M22 = 2, M03 = 10, M13 = -4, M23 = 6, M33 = 2 };

		var glm = transform.ToGlm();
		var point = glm * new dvec4(1, 1, 1, 1);
		var back = glm.ToTransform();

		Assert.Equal((6.0, -1.0, 4.0, 1.0), (point.x, point.y, point.z, point.w));
		// The translation 10 comes back as 5 and M33 as 1, so the round trip keeps the divided
		// matrix rather than the original entries.
		Assert.Equal((5.0, 1.0, 1.0), (back.M03, back.M33, back.M00));
	}

	[Fact]
	public void ClippingPlaneBecomesAYUpPlaneWithItsDistanceInMetres()
	{
		var plane = new RhinoClippingPlaneParser().ParseNativePlaneToEltadorPlane(
			new Plane(new Point3d(0, 0, 2000), new Vector3d(0, 0, 1)), UnitSystem.Millimeters);

		// 2000 mm along the host's Z up axis is expected as (0, -1, 0, -2): a unit Y-axis normal
		// and a distance of 2 metres.
		Assert.Equal(new dvec4(0, -1, 0, -2), plane);
	}
}
