// Stand-in for the product's geographic location (Eltador.Cad.GeoLocation): angles in radians.
namespace Eltador.Cad;

public class GeoLocation
{
    public double Latitude { get; init; }

    public double Longitude { get; init; }

    public double NorthAngle { get; init; }
}
