using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.SiteLocations;
using Eltador.Rhino.Plugin.Documents;

namespace Eltador.Rhino.Plugin.SiteLocations
{
    public class RhinoSiteLocations : ICadSiteLocations
    {
        private readonly ICadDispatcher _cadDispatcher;

        public RhinoSiteLocations(ICadDispatcher cadDispatcher)
        {
            _cadDispatcher = cadDispatcher;
        }

        public Task<SiteLocation> GetSiteLocationAsync(ICadDocument document)
        {
            return _cadDispatcher.InvokeAsync(() =>
            {
                var siteLocationDocument = (RhinoDocument)document;
                siteLocationDocument.VerifyAccess();

                var eap = siteLocationDocument.Document.EarthAnchorPoint;
                var gp = siteLocationDocument.Document.GetGroundPlane();
                var objectBounds = siteLocationDocument.Document.Objects.BoundingBoxVisible;
                var unitSystem = siteLocationDocument.Document.ModelUnitSystem;

                return new SiteLocation
                {
                    GeoLocation = SiteLocationConverter.ConvertToGeoLocation(eap),
                    Elevation = SiteLocationConverter.GetElevation(objectBounds, gp, unitSystem)
                };
            });
        }
    }
}
