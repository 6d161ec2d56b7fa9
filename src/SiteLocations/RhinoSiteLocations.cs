/*
 * Reads a document's site location on the dispatcher. The geographic position comes from the earth
 * anchor point, and the elevation from the ground plane against the visible objects' bounding box,
 * both converted by SiteLocationConverter.
 */
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.SiteLocations;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Threading;

namespace Eltador.Rhino.Plugin.SiteLocations
{
    public class RhinoSiteLocations : ICadSiteLocations
    {
        private readonly ICadDispatcher _dispatcher;

        public RhinoSiteLocations(ICadDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public Task<SiteLocation> GetSiteLocationAsync(ICadDocument document)
        {
            // Every document read runs inside the dispatcher invocation, and the returned task
            // carries the result back to the caller.
            return _dispatcher.InvokeAsync(() =>
            {
                // A non-null document of any other type makes this cast throw.
                var rhinoDocument = (RhinoDocument)document;
                rhinoDocument.VerifyAccess();

                var earthLocation = rhinoDocument.Document.EarthAnchorPoint;
                var groundPlane = rhinoDocument.Document.GetGroundPlane();
                var boundingBox = rhinoDocument.Document.Objects.BoundingBoxVisible;

                // GeoLocation is null when no earth location is set; Elevation is in meters.
                return new SiteLocation
                {
                    GeoLocation = SiteLocationConverter.ConvertToGeoLocation(earthLocation),
                    Elevation = SiteLocationConverter.GetElevation(boundingBox, groundPlane, rhinoDocument.Document.ModelUnitSystem)
                };
            });
        }
    }
}
