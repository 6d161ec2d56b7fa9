using System;
using Eltador.Cad;
using Eltador.Cad.Views;
using GlmSharp;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.SiteLocations;

public static class RhinoCalculator
{
    public static double GetAngleToYAxisInBaseplane(Vector3d direction)
    {
        // Angle in XY-plane
        var angle = Math.Atan2(direction.Y, direction.X);
        // Calculate the yaw (rotation around the z-axis)
        if (angle > -Math.PI / 2)
        {
            return Math.PI / 2 - angle;
        }

        return -Math.PI * 3 / 2 - angle;
    }
}
