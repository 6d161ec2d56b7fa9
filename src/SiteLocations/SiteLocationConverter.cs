/*
 * Converts the earth anchor point into latitude, longitude and north angle in radians. It also
 * derives a ground elevation in meters from the ground plane altitude and the visible bounding
 * box.
 */
using Eltador.Cad;
using Eltador.Cad.SiteLocations;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.SiteLocations
{
    public static class SiteLocationConverter
    {
        public static GeoLocation ConvertToGeoLocation(EarthAnchorPoint earthAnchorPoint)
        {
            // With no earth location set, null is returned rather than zero coordinates.
            if (!earthAnchorPoint.EarthLocationIsSet())
            {
                return null;
            }

            // The anchor point's degrees become radians here, and the north angle is measured from
            // the model north vector.
            return new GeoLocation
            {
                Latitude = RhinoMath.ToRadians(earthAnchorPoint.EarthBasepointLatitude),
                Longitude = RhinoMath.ToRadians(earthAnchorPoint.EarthBasepointLongitude),
                NorthAngle = RhinoCalculator.GetAngleToYAxisInBaseplane(earthAnchorPoint.ModelNorth),
            };
        }

        public static double GetElevation(BoundingBox boundingBox, GroundPlane? groundPlane, UnitSystem modelUnit)
        {
            // A missing ground plane, or one with automatic altitude, gives an elevation of 0.
            if (groundPlane == null || groundPlane.AutoAltitude)
            {
                return 0;
            }

            // Factor from model units to meters; a millimetre model gives 0.001.
            var toMetersScale = RhinoMath.UnitScale(modelUnit, UnitSystem.Meters);
            if (!boundingBox.IsValid)
            {
                // Rhino's ground plane height is relative to the coordinate system of the visible objects,
                // but inverted (positive value = underneath, negative value = above).
                // This means if all objects are rotated towards the left view,
                // the ground plane will instead be located to the top of the bounding box and have a positive value.
                return -groundPlane.Altitude * toMetersScale;
            }

            // For example, Min.Z 500 and altitude 200 in a millimetre model give (500 - 200) *
            // 0.001 = 0.3 meters.
            return (boundingBox.Min.Z - groundPlane.Altitude) * toMetersScale;
        }
    }
}
