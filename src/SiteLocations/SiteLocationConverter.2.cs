/*
 * Turns a document's earth anchor point into a geographic location and works out a scene elevation
 * from a ground plane. The two static methods are independent. An unset location gives null rather
 * than a location at zero coordinates.
 */
using Eltador.Cad;

namespace Eltador.Rhino.Plugin.SiteLocations;

public static class SiteLocationConverter
{
    #region Public Methods

    public static GeoLocation? ConvertToGeoLocation(global::Rhino.DocObjects.EarthAnchorPoint earthAnchorPoint)
    {
        if (!earthAnchorPoint.EarthLocationIsSet())
        {
            return null;
        }

        return new GeoLocation
        {
            Latitude = global::Rhino.RhinoMath.ToRadians(earthAnchorPoint.EarthBasepointLatitude),
            Longitude = global::Rhino.RhinoMath.ToRadians(earthAnchorPoint.EarthBasepointLongitude),
            NorthAngle = RhinoCalculator.GetAngleToYAxisInBaseplane(earthAnchorPoint.ModelNorth)
        };
    }

    public static double GetElevation(global::Rhino.Geometry.BoundingBox boundingBox, global::Rhino.Render.GroundPlane? groundPlane, global::Rhino.UnitSystem modelUnit)
    {
        if (groundPlane == null || groundPlane.AutoAltitude)
        {
            return 0;
        }

        var unitScaling = global::Rhino.RhinoMath.UnitScale(modelUnit, global::Rhino.UnitSystem.Meters);
        if (!boundingBox.IsValid)
        {
            return unitScaling * -groundPlane.Altitude;
        }

        // Example: a model in millimetres with bounding box Min.Z 500 and ground altitude 200
        // gives 0.001 * (500 - 200) = 0.3 metres. With an invalid box, only the negated altitude
        // is scaled.
        return unitScaling * (boundingBox.Min.Z - groundPlane.Altitude);
    }

    #endregion Public Methods
}
