// Stand-in for the product's water wind helper (Eltador.Materials.WaterParamsHelper): converts between a wind vector
// (x, y) and an intensity with an angle normalized to [0, 1) of a full turn.
using GlmSharp;

namespace Eltador.Materials;

public static class WaterParamsHelper
{
    public static (double intensity, double normalizedAngle) ConvertWindDirectionToIntensityAndNormalizedAngle(double x, double y)
    {
        var intensity = Math.Sqrt(x * x + y * y);
        if (intensity == 0)
        {
            return (0, 0);
        }

        var normalizedAngle = Math.Atan2(y, x) / (2 * Math.PI);
        if (normalizedAngle < 0)
        {
            normalizedAngle += 1;
        }

        return (intensity, normalizedAngle);
    }

    public static dvec2 ConvertWindIntensityAndAngleToDirection(double intensity, double angle)
    {
        var radians = angle * 2 * Math.PI;
        return new dvec2(intensity * Math.Cos(radians), intensity * Math.Sin(radians));
    }
}
