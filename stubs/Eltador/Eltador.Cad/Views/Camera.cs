// Stand-in for the product's camera and sun descriptions (Eltador.Cad.Views.Camera, SunPosition and their kinds): renderer
// world frame (Y up), positions in meters, angles in radians.
using GlmSharp;

namespace Eltador.Cad.Views;

public abstract class Camera
{
    public dvec3 Position { get; init; }

    public dquat Orientation { get; init; }
}

public class PerspectiveCamera : Camera
{
    public FieldOfView FieldOfView { get; init; }

    public bool IsTwoPointPerspective { get; init; }

    /// <summary>Width over height; needed to turn a horizontal field of view into a vertical one.</summary>
    public double? AspectRatio { get; init; }
}

public class OrthogonalCamera : Camera
{
    /// <summary>Left, right, bottom and top of the view window in meters.</summary>
    public dvec4 OrthoWindow { get; init; }
}

public class FieldOfView
{
    public FieldOfViewOrientation Orientation { get; init; }

    public double Angle { get; init; }
}

public enum FieldOfViewOrientation
{
    Vertical,
    Horizontal
}

public abstract class SunPosition
{
}

public class ExplicitSunPosition : SunPosition
{
    public double Azimuth { get; init; }

    public double Altitude { get; init; }
}

public class PlaceAndTimeSunPosition : SunPosition
{
    public GeoLocation GeoLocation { get; init; }

    public DateTimeOffset LocalTime { get; init; }
}
