/*
 * Each site test opens a document from a text scene script, waits on `GetSiteLocationAsync`, and
 * checks the geo location and the elevation in meters. The last test reads the host environment.
 * In every case, the expected elevation equals the lowest visible mesh z minus the ground plane
 * altitude, or zero minus the altitude when the mesh is hidden.
 */
using Eltador.Cad;
using Rhino;
using Xunit;

namespace Eltador.Rhino.Plugin.Tests;

public class SiteLocationTests
{
	/// <summary>
	/// The north cases put the angle at zero for +Y and positive toward +X, and give due south as
	/// -π.
	/// </summary>
	[Theory]
	[InlineData("0,1,0", 0)]
	[InlineData("1,0,0", Math.PI / 2)]
	[InlineData("-1,-1,0", -3 * Math.PI / 4)]
	[InlineData("0,-1,0", -Math.PI)]
	public void SiteLocationComesFromTheEarthAnchorPoint(string north, double northAngle)
	{
		// The box's vertices span z 2 to 3, so its lowest point is 2 and the expected elevation is
		// 2 - (-0.5) = 2.5.
		PluginHost.Open($"units Meters\nearth latitude=47.37 longitude=-8.5 north={north}\ngroundplane altitude=-0.5 auto=false\n" +
			"mesh \"Box\"\n  v 0,0,2 1,0,2 1,1,3\n  f 0,1,2\n");

		var site = PluginHost.Wait(PluginHost.Cad.SiteLocations.GetSiteLocationAsync(PluginHost.Cad.Documents.ActiveDocument));

		// Latitude and longitude come back in radians, checked to 12 decimals.
		Assert.Equal(RhinoMath.ToRadians(47.37), site.GeoLocation.Latitude, 12);
		Assert.Equal(RhinoMath.ToRadians(-8.5), site.GeoLocation.Longitude, 12);
		Assert.Equal(northAngle, site.GeoLocation.NorthAngle, 12);
		Assert.Equal(2.5, site.Elevation, 12);
	}

	/// <summary>
	/// In millimeters, 2 mm - 500 mm gives -0.498 m. With auto=true the expected elevation is 0
	/// even though the altitude is 3.
	/// </summary>
	[Theory]
	[InlineData("Millimeters", "altitude=500 auto=false", "true", -0.498)]
	[InlineData("Meters", "altitude=-0.5 auto=false", "false", 0.5)]
	[InlineData("Meters", "altitude=3 auto=true", "true", 0)]
	public void WithoutAnEarthAnchorPointThereIsNoGeoLocationAndTheElevationFollowsTheGroundPlane(string units, string groundPlane,
		string visible, double elevation)
	{
		PluginHost.Open($"units {units}\ngroundplane {groundPlane}\nmesh \"Box\" visible={visible}\n  v 0,0,2 1,0,2 1,1,3\n  f 0,1,2\n");

		var site = PluginHost.Wait(PluginHost.Cad.SiteLocations.GetSiteLocationAsync(PluginHost.Cad.Documents.ActiveDocument));

		Assert.Null(site.GeoLocation);
		Assert.Equal(elevation, site.Elevation, 12);
	}

	[Fact]
	public void EnvironmentReportsRhino8()
	{
		var environment = PluginHost.Cad.Environment;

		Assert.Equal(HostCad.Rhino, environment.HostCad);
		Assert.Equal(8, environment.SemanticHostVersion.Major);
		Assert.StartsWith("Rhino 8 SR ", environment.SemanticHostVersion.ToInformationalString());
	}
}
