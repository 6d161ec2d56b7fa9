using Eltador.Bootstrapping;
using Eltador.Cad;
using Eltador.Cad.Assets;
using Eltador.Cad.CustomObjects;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.SiteLocations;
using Eltador.Cad.Sounds;
using Eltador.Cad.Views;
using Eltador.FileSystem;
using Eltador.IO;
using Eltador.Rhino.Plugin.Assets;
using Eltador.Rhino.Plugin.Debugging;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.EmbeddedData;
using Eltador.Rhino.Plugin.Materials;
using Eltador.Rhino.Plugin.Rendering;
using Eltador.Rhino.Plugin.SiteLocations;
using Eltador.Rhino.Plugin.Views;
using Eltador.WorldExport;
using Unity;
using Unity.Injection;

namespace Eltador.Rhino.Plugin.DependencyInjection;

public class Bootstrapper
{
    public void RegisterTypes(IUnityContainer container)
    {
        container.RegisterInterfaceAndTypeSingleton<ICad, RhinoCad>();
        container.RegisterInterfaceAndTypeSingleton<ICadDebug, RhinoDebug>();
        container.RegisterInterfaceAndTypeSingleton<ICadConfiguration, RhinoConfiguration>();
        container.RegisterInterfaceAndTypeSingleton<ICadLicense, RhinoLicense>();
        container.RegisterInterfaceAndTypeSingleton<ICadEnvironment, RhinoEnvironment>();
        container.RegisterInterfaceAndTypeSingleton<ICadAssets, RhinoAssets>();
        container.RegisterInterfaceAndTypeSingleton<ICadSound, RhinoSound>();
        container.RegisterInterfaceAndTypeSingleton<ICadUploadManagement, RhinoUploadManagement>();
        container.RegisterInterfaceAndTypeSingleton<ICadSettings, RhinoSettings>();
        container.RegisterInterfaceAndTypeSingleton<ICadFeedbackDialog, RhinoFeedbackDialog>();
        container.RegisterInterfaceAndTypeSingleton<ICadAboutDialog, RhinoAboutDialog>();
        container.RegisterInterfaceAndTypeSingleton<ICadRenderingSync, RhinoRenderingSync>();
        container.RegisterInterfaceAndTypeSingleton<ICadDocuments, RhinoDocuments>();
        container.RegisterInterfaceAndTypeSingleton<IRhinoDocuments, RhinoDocuments>();
        container.RegisterInterfaceAndTypeSingleton<ICadEmbeddedData, RhinoEmbeddedData>();
        container.RegisterInterfaceAndTypeSingleton<ICadViews, RhinoViews>();
        container.RegisterInterfaceAndTypeSingleton<IRhinoViews, RhinoViews>();
        container.RegisterInterfaceAndTypeSingleton<ICadStoredRenderings, RhinoStoredRenderings>();
        container.RegisterInterfaceAndTypeSingleton<ICadMaterials, RhinoMaterials>();
        container.RegisterInterfaceAndTypeSingleton<ICadSiteLocations, RhinoSiteLocations>();
        container.RegisterInterfaceAndTypeSingleton<ICadCustomObjects, RhinoCustomObjects>();
        container.RegisterInterfaceAndTypeSingleton<IProductVersionReader, ProductVersionReader>();
        container.RegisterInterfaceAndTypeSingleton<IApplicationDirectories, ApplicationDirectories>();
        container.RegisterInterfaceAndTypeSingleton<IDeletionQueue, DeletionQueue>(new InjectionConstructor(typeof(NativeFileSystemProvider), typeof(ILogger)));
        container.RegisterType<IRhinoViewFactory, RhinoViewFactory>();
        container.RegisterType<IFileSystemProvider, NativeFileSystemProviderWithDeletionQueue>();
        container.RegisterType<IFileFinderSessionFactory, FileFinderSessionFactory>();
        container.RegisterType<IRhinoMaterialFactory, RhinoMaterialFactory>();
        container.RegisterSingleton<CurrentRenderingStateProvider>();
        container.RegisterType<IAlphaMaskDetector, AlphaMaskDetector>();
        container.RegisterType<IExportSessionFactory, ExportSessionFactory>();
        container.RegisterType<IModifiableMaterialsCollection, ModifiableMaterialsCollection>();
    }

    public void Load(IUnityContainer container)
    {
        RenderMaterialDependencies.Instance = container.Resolve<RenderMaterialDependencies>();
    }
}
