/*
 * Returns a direction's clockwise angle from the +Y axis in the XY plane, in radians within [-π,
 * π); for example +X gives π/2.
 */
using System;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.SiteLocations
{
    public static class RhinoCalculator
    {
        public static double GetAngleToYAxisInBaseplane(Vector3d direction)
        {
            var angle = Math.Atan2(direction.Y, direction.X);
            if (angle > -Math.PI / 2)
            {
                return Math.PI / 2 - angle; 
            }

            return -3.0 * Math.PI / 2 - angle;
        }
    }
}
