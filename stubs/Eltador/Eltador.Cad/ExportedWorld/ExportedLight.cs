// Stand-in for the product's exported lights (Eltador.Cad.ExportedWorld): light contents placed by their instance's
// transformation; intensity in candela, colour linear, sizes and angles in metres and radians.
using GlmSharp;

namespace Eltador.Cad.ExportedWorld;

public abstract record ExportedLight : ExportedContent
{
    public string Name { get; init; }
    public bool IsApproximationOfCadLight { get; init; }
    public double Intensity { get; init; }
    public dvec3 Color { get; init; }
}

public record ExportedPointLight : ExportedLight;

public record ExportedSpotLight : ExportedLight
{
    public double BeamAngle { get; init; }
}

public record ExportedLinearLight : ExportedLight
{
    public double Length { get; init; }
}

public record ExportedRectangularLight : ExportedLight
{
    public double Length { get; init; }
    public double Width { get; init; }
}

public static class ExportedLightHelper
{
    public enum ExportedLightType
    {
        PointLight,
        SpotLight,
        LinearLight,
        RectangularLight,
    }

    /// <summary>Name for a light the user left unnamed, e.g. "Spot Light 3f2a…".</summary>
    public static string GetDefaultName(ExportedLightType type, string persistentId)
    {
        var kind = type switch
        {
            ExportedLightType.PointLight => "Point Light",
            ExportedLightType.SpotLight => "Spot Light",
            ExportedLightType.LinearLight => "Linear Light",
            ExportedLightType.RectangularLight => "Rectangular Light",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };
        return string.IsNullOrEmpty(persistentId) ? kind : $"{kind} {persistentId}";
    }
}
