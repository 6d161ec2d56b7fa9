/*
 * Reads the document's sun and returns null when there is none or it is disabled. Manual control
 * gives explicit azimuth and altitude in radians. Otherwise it gives a geographic location with a
 * local time whose offset comes from the sun's own local and UTC times.
 */
using System;
using Eltador.Cad;
using Eltador.Cad.Base;
using Eltador.Cad.Views;
using Rhino;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Views
{
	public class RhinoSunParser
	{
		public SunPosition ParseSun(RhinoDoc doc)
		{
			Sun sunLight = doc.Lights.Sun;
			if (sunLight is not { Enabled: true })
				return null;

			if (sunLight.IsManualControlOn())
			{
				return new ExplicitSunPosition
				{
					Azimuth = Calculator.DegreeToRadian(sunLight.Azimuth + (90 - sunLight.North)),
					Altitude = Calculator.DegreeToRadian(sunLight.Altitude)
				};
			}

			TimeSpan timeZone = sunLight.GetDateTime(DateTimeKind.Local) - sunLight.GetDateTime(DateTimeKind.Utc);
			// The offset is rounded to the nearest 15 minutes, so 329 minutes becomes 22 × 15 =
			// 330, which is +05:30.
			timeZone = TimeSpan.FromMinutes(Math.Round(timeZone.TotalMinutes / 15) * 15);
			var offsetTime = new DateTimeOffset(sunLight.GetDateTime(DateTimeKind.Local).Ticks, timeZone);
			return new PlaceAndTimeSunPosition()
			{
				GeoLocation = new GeoLocation
				{
					Latitude = Calculator.DegreeToRadian(sunLight.Latitude),
					Longitude = Calculator.DegreeToRadian(sunLight.Longitude),
					NorthAngle = Calculator.DegreeToRadian(90 - sunLight.North)
				},
				LocalTime = offsetTime
			};
		}
	}
}
