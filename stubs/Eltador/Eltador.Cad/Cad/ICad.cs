// Stand-in for the product's CAD contract (Eltador.Cad.ICad): the services a host hands to the renderer as one object.
using Eltador.Cad.Assets;
using Eltador.Cad.CustomObjects;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.SiteLocations;
using Eltador.Cad.Sounds;
using Eltador.Cad.Views;

namespace Eltador.Cad;

public interface ICad
{
    ICadConfiguration Configuration { get; }
    ICadLicense License { get; }
    ICadEnvironment Environment { get; }
    ICadAssets Assets { get; }
    ICadSound Sound { get; }
    ICadUploadManagement UploadManagement { get; }
    ICadSettings Settings { get; }
    ICadFeedbackDialog FeedbackDialog { get; }
    ICadAboutDialog AboutDialog { get; }
    ICadRenderingSync RenderingSync { get; }
    ICadDocuments Documents { get; }
    ICadEmbeddedData EmbeddedData { get; }
    ICadViews Views { get; }
    ICadStoredRenderings StoredRenderings { get; }
    ICadMaterials Materials { get; }
    ICadSiteLocations SiteLocations { get; }
    ICadCustomObjects CustomObjects { get; }
}
