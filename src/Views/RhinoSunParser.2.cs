using System;
using Eltador.Cad;
using Eltador.Cad.Views;
using Rhino;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Views;

public class RhinoSunParser
{
    public SunPosition? ParseSun(RhinoDoc doc)
    {
        var sun = doc.Lights.Sun;
        if (sun == null || !sun.Enabled)
        {
            return null;
        }

        if (sun.IsManualControlOn())
        {
            return new ExplicitSunPosition
            {
                // North = -90 indicates East. Shifting east to zero by adding 90 (or subtracting -90).
                Azimuth = Calculator.DegreeToRadian(sun.Azimuth + (90 - sun.North)),
                Altitude = Calculator.DegreeToRadian(sun.Altitude),
            };
        }

        // Sun.GetDateTime converts from ticks of the timezone, which results in DateTimeKind.Local (which we can't really initialize later on without having the time zone),
        // So we get the time zone (which is DateTimeKind.Utc) and calculate the offset ourselves.
        var offset = sun.GetDateTime(DateTimeKind.Local) - sun.GetDateTime(DateTimeKind.Utc);

        // Eltador.Cad.Time does not detect keywords like Daylight Savings Time being used in multiple places.
        // Therefore if the offset is not "round", round it to the nearest quarter hour, so the resulting offset is something "real"
        offset = TimeSpan.FromMinutes(Math.Round(offset.TotalMinutes / 15) * 15);
        var dateTime = new DateTimeOffset(sun.GetDateTime(DateTimeKind.Local).Ticks, offset);

        return new PlaceAndTimeSunPosition
        {
            GeoLocation = new GeoLocation
            {
                Latitude = Calculator.DegreeToRadian(sun.Latitude),
                Longitude = Calculator.DegreeToRadian(sun.Longitude),
                NorthAngle = Calculator.DegreeToRadian(90 - sun.North),
            },
            LocalTime = dateTime,
        };
    }
}
