// Stand-in for the product's site location contract (Eltador.Cad.SiteLocations.ICadSiteLocations, SiteLocation).
using Eltador.Cad.Documents;

namespace Eltador.Cad.SiteLocations;

public interface ICadSiteLocations
{
    Task<SiteLocation> GetSiteLocationAsync(ICadDocument document);
}

public class SiteLocation
{
    /// <summary>Null when the document has no geographic location.</summary>
    public GeoLocation GeoLocation { get; init; }

    /// <summary>Ground elevation in meters.</summary>
    public double Elevation { get; init; }
}
