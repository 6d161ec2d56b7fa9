using Eltador.Cad;
using Eltador.Cad.Assets;
using Eltador.Cad.CustomObjects;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Sounds;
using Eltador.Cad.SiteLocations;
using Eltador.Cad.Views;
using Unity;

namespace Eltador.Rhino.Plugin
{
    public class RhinoCad : ICad
    {
        [Dependency]
        public ICadDebug Debug { get; set; }
        [Dependency]
        public ICadConfiguration Configuration { get; set; }
        [Dependency]
        public ICadLicense License { get; set; }
        [Dependency]
        public ICadEnvironment Environment { get; set; }
        [Dependency]
        public ICadAssets Assets { get; set; }
        [Dependency]
        public ICadSound Sound { get; set; }
        [Dependency]
        public ICadUploadManagement UploadManagement { get; set; }
        [Dependency]
        public ICadSettings Settings { get; set; }
        [Dependency]
        public ICadFeedbackDialog FeedbackDialog { get; set; }
        [Dependency]
        public ICadAboutDialog AboutDialog { get; set; }
        [Dependency]
        public ICadRenderingSync RenderingSync { get; set; }
        [Dependency]
        public ICadDocuments Documents { get; set; }
        [Dependency]
        public ICadEmbeddedData EmbeddedData { get; set; }
        [Dependency]
        public ICadViews Views { get; set; }
        [Dependency]
        public ICadStoredRenderings StoredRenderings { get; set; }
        [Dependency]
        public ICadMaterials Materials { get; set; }
        [Dependency]
        public ICadSiteLocations SiteLocations { get; set; }
        [Dependency]
        public ICadCustomObjects CustomObjects { get; set; }
    }
}
