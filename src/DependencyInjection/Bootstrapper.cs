/*
 * Builds the plugin's service registrations, then publishes one shared RenderMaterialDependencies
 * instance once a provider exists. RegisterTypes fills an IServiceCollection with the
 * host-specific implementations of the Cad interfaces, plus helpers, parsers and UI commands. Load
 * must run afterward, on the IServiceProvider built from that collection. The small factory
 * classes below each keep the provider and resolve a concrete session, material, view or cache on
 * every call. They hand their runtime argument (a document, viewport, name or material) to Resolve
 * as a DependencyOverride. RhinoAppWrapper forwards text output and message boxes to the host.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Eltador.Bootstrapping;
using Eltador.Cad;
using Eltador.Cad.CustomObjects;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Cad.Materials;
using Eltador.Cad.Materials.Maps;
using Eltador.Cad.Remote;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Sounds;
using Eltador.Cad.SiteLocations;
using Eltador.Cad.Views;
using Eltador.Execution;
using Eltador.FeatureFlags;
using Eltador.FileSystem;
using Eltador.IO;
using Eltador.Materials.Textures;
using Eltador.Rhino.Plugin.Assets;
using Eltador.Rhino.Plugin.Debugging;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.EmbeddedData;
using Eltador.Rhino.Plugin.FileSystem;
using Eltador.Rhino.Plugin.Materials;
using Eltador.Rhino.Plugin.RenderingSync;
using Eltador.Rhino.Plugin.SiteLocations;
using Eltador.Rhino.Plugin.UserInterface;
using Eltador.Rhino.Plugin.UserInterface.Commands;
using Eltador.Rhino.Plugin.Views;
using Eltador.Settings;
using Eltador.Threading;
using Microsoft.Extensions.DependencyInjection;
using Eltador.WorldExport;
using System;

namespace Eltador.Rhino.Plugin.DependencyInjection
{
    using Eltador.Rhino.Plugin.UserInterface;
    using FileFinderSession = Eltador.Rhino.Plugin.FileSystem.FileFinderSession;

    /// <summary>
    /// Setup has two phases: RegisterTypes works on the collection, then Load works on the provider
    /// built from it. Until Load runs, RenderMaterialDependencies.Instance stays null.
    /// </summary>
    public class Bootstrapper
    {
        /// <summary>
        /// Order among these calls matters only for the ICadConsumer check below, because that
        /// check inspects what is already in the collection.
        /// </summary>
        public void RegisterTypes(IServiceCollection container)
        {
            container.RegisterInterfaceAndTypeSingleton<ICad, RhinoCad>();
            // IRhinoApp maps to RhinoAppWrapper, defined further down, which passes output
            // straight to the host application.
            container.RegisterInterfaceAndTypeSingleton<IRhinoApp, RhinoAppWrapper>();
            container.RegisterInterfaceAndTypeSingleton<IFeatureFlagProvider, FeatureFlagProvider>();
            container.RegisterInterfaceAndTypeSingleton<ICadConfiguration, RhinoConfiguration>();
            container.RegisterInterfaceAndTypeSingleton<ICadLicense, RhinoLicense>();
            container.RegisterInterfaceAndTypeSingleton<ICadEnvironment, RhinoEnvironment>();
            container.RegisterInterfaceAndTypeSingleton<Cad.Assets.ICadAssets, Eltador.Rhino.Plugin.Assets.RhinoAssets>();
            container.RegisterInterfaceAndTypeSingleton<ICadSound, RhinoSound>();
            container.RegisterInterfaceAndTypeSingleton<ICadUploadManagement, RhinoUploadManagement>();
            container.RegisterInterfaceAndTypeSingleton<ICadSettings, RhinoSettings>();
            container.RegisterInterfaceAndTypeSingleton<ICadFeedbackDialog, RhinoFeedbackDialog>();
            container.RegisterInterfaceAndTypeSingleton<ICadAboutDialog, RhinoAboutDialog>();
            container.RegisterInterfaceAndTypeSingleton<ICadRenderingSync, Eltador.Rhino.Plugin.RenderingSync.RhinoRenderingSync>();
            // Both ICadDocuments and IRhinoDocuments map to the same RhinoDocuments class, as the
            // two view interfaces below map to RhinoViews. One implementation type therefore
            // serves both abstractions.
            container.RegisterInterfaceAndTypeSingleton<ICadDocuments, RhinoDocuments>();
            container.RegisterInterfaceAndTypeSingleton<IRhinoDocuments, RhinoDocuments>();
            container.RegisterInterfaceAndTypeSingleton<ICadEmbeddedData, RhinoEmbeddedData>();
            container.RegisterInterfaceAndTypeSingleton<ICadViews, RhinoViews>();
            container.RegisterInterfaceAndTypeSingleton<IRhinoViews, RhinoViews>();
            container.RegisterInterfaceAndTypeSingleton<ICadStoredRenderings, RhinoStoredRenderings>();
            container.RegisterInterfaceAndTypeSingleton<ICadMaterials, Eltador.Rhino.Plugin.Materials.RhinoMaterials>();
            container.RegisterInterfaceAndTypeSingleton<ICadSiteLocations, RhinoSiteLocations>();
            container.RegisterInterfaceAndTypeSingleton<ICadCustomObjects, RhinoCustomObjects>();

            // RemoteCadConsumer is registered only when the collection holds no ICadConsumer
            // descriptor yet. A registration added to the same collection before RegisterTypes
            // runs therefore takes precedence. On an empty collection All returns true, so the
            // default is added.
            if (container.All(x => x.ServiceType != typeof(ICadConsumer)))
            {
                container.RegisterInterfaceAndTypeSingleton<ICadConsumer, RemoteCadConsumer>();
            }

            // AddTransient yields a new RemoteCadServer each time one is requested from the
            // provider.
            container.AddTransient<RemoteCadServer>();

            container.RegisterType<IProcessProvider, ProcessProvider>();
            container.RegisterType<IProcessStartInfoProvider, EltadorProcessStartInfoProvider>();
            container.RegisterInterfaceAndTypeSingleton<ICadDispatcher, RhinoCadDispatcher>();
            container.RegisterType<ICadConnectionRestartDispatcher, CadConnectionRestartDispatcher>();
            container.RegisterInterfaceAndTypeSingleton<ISpecialPaths, SpecialPaths>();
            container.RegisterType<IRhinoViewFactory, RhinoViewFactory>();
            container
                .RegisterType<IFileSystemProvider, NativeFileSystemProvider>();
            container
                .RegisterInterfaceAndTypeSingleton<IAssetDefinitionCache, Eltador.Rhino.Plugin.Assets.AssetDefinitionCache>();
            container.RegisterType<IAssetPlacement, Eltador.Rhino.Plugin.Assets.AssetPlacement>();

            container.RegisterType<IFileFinderSessionFactory, FileFinderSessionFactory>();
            container
                .RegisterType<IRhinoMaterialFactory, RhinoMaterialFactory>();
            container.RegisterSingleton<CurrentRenderingStateProvider>();
            container.RegisterType<IAlphaMaskDetector, AlphaMaskDetector>();
            container.RegisterType<IExportSessionFactory, ExportSessionFactory>();
            container.RegisterType<IModifiableMaterialsCollection, ModifiableMaterialsCollection>();
            container.RegisterType<ILanguageSettingProvider, LanguageSettingProvider>();
            container.RegisterInterfaceAndTypeSingleton<ISynchronizedEventQueue, SynchronizedEventQueue>();
            container.RegisterInterfaceAndTypeSingleton<IEltadorRenderMaterialNameCache, EltadorRenderMaterialNameCache>();
            container
                .RegisterType<IRhinoRenderingSessionFactory, RhinoRenderingSessionFactory>();
            // These concrete parsers, placement strategies and helpers are transient. Each request
            // builds a fresh instance, so none of them carries state from one resolution to the
            // next.
            container.AddTransient<RenderMaterialDependencies>();
            container.AddTransient<NativeMaterialParser>();
            container.AddTransient<EltadorRenderMaterialParser>();
            container.AddTransient<SurfacePlacementStrategy>();
            container.AddTransient<BaseplanePlacementStrategy>();
            container.AddTransient<NativeViewEditor>();
            container.AddTransient<CadMaterialParser>();
            container.AddTransient<RhinoCameraParser>();
            container.AddTransient<RhinoSunParser>();
            container.AddTransient<RhinoLightParser>();
            container.AddTransient<RhinoGeometryParser>();
            container.AddTransient<RhinoMaterialParser>();
            container.AddTransient<RhinoClippingPlaneParser>();
            container.AddTransient<RhinoEventLogger>();

            // ui commands
            container.AddTransient<EltadorAboutCommand>();
            container.AddTransient<EltadorDeletePreviewPicturesCommand>();
            container.AddTransient<EltadorEnableOrDisableCameraSyncCommand>();
            container.AddTransient<EltadorEnableOrDisableLiveUpdatesCommand>();
            container.AddTransient<EltadorFeedbackCommand>();
            container.AddTransient<EltadorOpenAssetLibraryBrowserCommand>();
            container.AddTransient<EltadorOpenGeneralSettingsCommand>();
            container.AddTransient<EltadorOpenMaterialEditorCommand>();
            container.AddTransient<EltadorOpenMaterialLibraryCommand>();
            container.AddTransient<EltadorOpenUploadsManagerCommand>();
            container.AddTransient<EltadorOpenDocumentCommand>();
            container.AddTransient<EltadorStartCommand>();
            container.AddTransient<EltadorUserAreaCommand>();

            // The LiveLink start command is added only when the process runs on Windows. On any
            // other platform the collection contains no registration for it.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                container.AddTransient<EnvisionLiveLinkStartCommand>();
            }

            container.RegisterType<ISectionPlaneCacheFactory, SectionPlaneCacheFactory>();

            container.AddTransient<WorldMaterialCache>();

            container.RegisterInterfaceAndTypeSingleton<ICompanyDirectoryProvider, CompanyDirectoryProvider>();

            container.RegisterInterfaceAndTypeSingleton<IWorldGraphDebugger, WorldGraphDebugger>();
        }

        /// <summary>
        /// Resolves one RenderMaterialDependencies and stores it in the static Instance. Any later
        /// call to Load replaces the stored object, since the type is registered as transient.
        /// </summary>
        public void Load(IServiceProvider container)
        {
            RenderMaterialDependencies.Instance = container.Resolve<RenderMaterialDependencies>();
        }
    }

    /// <summary>
    /// Thin adapter behind IRhinoApp that forwards each call unchanged to the host's command-line
    /// output or its message dialog.
    /// </summary>
    public class RhinoAppWrapper : IRhinoApp
    {
        public void WriteLine(string message)
        {
            global::Rhino.RhinoApp.WriteLine(message);
        }

        /// <summary>
        /// When no title is given, an empty string is passed through as the dialog title.
        /// </summary>
        public void ShowMessage(string message, string title = "")
        {
            global::Rhino.UI.Dialogs.ShowMessage(message, title);
        }
    }

    public class ExportSessionFactory : IExportSessionFactory
    {
        private readonly IServiceProvider _container;

        public ExportSessionFactory(IServiceProvider container)
        {
            _container = container;
        }

        public IExportSession Create(RhinoDocument observedDocument)
        {
            // Each call goes back to the provider with the observed document as a
            // DependencyOverride. The resulting ChangeQueueExportSession is returned through
            // IExportSession.
            return _container.Resolve<ChangeQueueExportSession>(DependencyOverride.Create(observedDocument));
        }
    }

    public class RhinoRenderingSessionFactory : IRhinoRenderingSessionFactory
    {
        private readonly IServiceProvider _container;

        public RhinoRenderingSessionFactory(IServiceProvider container)
        {
            _container = container;
        }

        /// <summary>
        /// Follows the same pattern as the export factory: the live viewport is the override, and
        /// the RhinoRenderingSession is returned through its interface.
        /// </summary>
        public IRhinoRenderingSession CreateRenderingSession(ISynchronizedLiveViewport liveViewport)
        {
            return _container.Resolve<RhinoRenderingSession>(
                DependencyOverride.Create(liveViewport)
            );
        }
    }

    public class FileFinderSessionFactory : IFileFinderSessionFactory
    {
        private readonly IServiceProvider _container;

        public FileFinderSessionFactory(IServiceProvider container)
        {
            _container = container;
        }

        /// <summary>
        /// The host RhinoDoc is the override used when resolving the FileFinderSession for that
        /// document.
        /// </summary>
        public IFileFinderSession CreateSession(global::Rhino.RhinoDoc doc)
        {
            return _container.Resolve<FileFinderSession>(
                DependencyOverride.Create(doc)
            );
        }
    }

    public class RhinoMaterialFactory : IRhinoMaterialFactory
    {
        private readonly IServiceProvider _container;

        public RhinoMaterialFactory(IServiceProvider container)
        {
            _container = container;
        }

        /// <summary>
        /// Supplies two overrides, the document and the render material, and returns the concrete
        /// RhinoMaterial type rather than an interface.
        /// </summary>
        public RhinoMaterial CreateCadMaterial(
            RhinoDocument document,
            EltadorRenderMaterial eltadorRenderMaterial
        )
        {
            return _container.Resolve<RhinoMaterial>(
                DependencyOverride.Create(document),
                DependencyOverride.Create(eltadorRenderMaterial)
            );
        }
    }


    public class RhinoViewFactory : IRhinoViewFactory
    {
        private readonly IServiceProvider _container;

        public RhinoViewFactory(IServiceProvider container)
        {
            _container = container;
        }

        /// <summary>
        /// Passes both the document and the view name string as overrides when resolving the
        /// RhinoView.
        /// </summary>
        public RhinoView CreateView(RhinoDocument document, string name)
        {
            return _container.Resolve<RhinoView>(
                DependencyOverride.Create(document),
                DependencyOverride.Create(name)
            );
        }
    }


    /// <summary>
    /// Bundles the file-finder factory and both material parsers so they can be reached through the
    /// static Instance that Bootstrapper.Load fills in.
    /// </summary>
    public class RenderMaterialDependencies
    {
        /// <summary>
        /// This settable static is shared by every reader. It is null until Bootstrapper.Load
        /// assigns it and is overwritten by any later assignment.
        /// </summary>
        public static RenderMaterialDependencies Instance { get; set; }

        public IFileFinderSessionFactory FileFinderSessionFactory { get; }
        public NativeMaterialParser NativeMaterialParser { get; }
        public EltadorRenderMaterialParser EltadorRenderMaterialParser { get; }

        /// <summary>
        /// All three collaborators are assigned once here and exposed as get-only, so the bundle
        /// does not change after construction.
        /// </summary>
        public RenderMaterialDependencies(
            IFileFinderSessionFactory fileFinderSessionFactory,
            NativeMaterialParser nativeMaterialParser,
            EltadorRenderMaterialParser eltadorRenderMaterialParser
        )
        {
            FileFinderSessionFactory = fileFinderSessionFactory;
            EltadorRenderMaterialParser = eltadorRenderMaterialParser;
            NativeMaterialParser = nativeMaterialParser;
        }
    }

    public class SectionPlaneCacheFactory : ISectionPlaneCacheFactory
    {
        private readonly IServiceProvider _container;

        public SectionPlaneCacheFactory(IServiceProvider container)
        {
            _container = container;
        }

        /// <summary>
        /// The given RhinoDoc is the override used when resolving a SectionPlaneCache for that
        /// document.
        /// </summary>
        public SectionPlaneCache Create(global::Rhino.RhinoDoc rhinoDoc)
        {
            return _container.Resolve<SectionPlaneCache>(DependencyOverride.Create(rhinoDoc));
        }
    }
}
