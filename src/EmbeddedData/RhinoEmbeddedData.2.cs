using Eltador.Cad.EmbeddedData;
using Unity;
using Unity.Resolution;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public class RhinoEmbeddedData : ICadEmbeddedData
    {
        private static readonly EmbeddedDataObjectConfiguration EltadorViewsConfig = new EmbeddedDataObjectConfiguration
        {
            StorageName = "Eltador.EltadorViews",
            StorageWithScopeName = "Eltador.EltadorViews.Scoped",
            Selector = x => x.EltadorViews
        };

        private static readonly EmbeddedDataObjectConfiguration SettingsPresetsConfig = new EmbeddedDataObjectConfiguration
        {
            StorageName = "Eltador.EmbeddedSettings",
            StorageWithScopeName = "Eltador.EmbeddedSettings.Scoped",
            Selector = x => x.VisualSettingPresets
        };

        private static readonly EmbeddedDataObjectConfiguration CollaborationIssuesConfig = new()
        {
            StorageName = "Eltador.CollaborationIssues",
            StorageWithScopeName = "Eltador.CollaborationIssues.Scoped",
            Selector = x => x.CollaborationIssues
        };

        private static readonly EmbeddedDataObjectConfiguration SiteContextConfigurationConfig = new()
        {
            StorageName = "Eltador.SiteModelConfiguration",
            StorageWithScopeName = "Eltador.SiteModelConfiguration.Scoped",
            Selector = x => x.SiteContextConfiguration
        };

        private static readonly EmbeddedDataObjectConfiguration SiteContextDataConfig = new()
        {
            StorageName = "Eltador.SiteModelData",
            StorageWithScopeName = "Eltador.SiteModelData.Scoped",
            Selector = x => x.SiteContextData
        };

        public static EmbeddedDataObjectConfiguration[] Configurations => new[]
        {
            EltadorViewsConfig,
            SettingsPresetsConfig,
            CollaborationIssuesConfig,
            SiteContextConfigurationConfig,
            SiteContextDataConfig
        };

        public RhinoEmbeddedData(IUnityContainer container)
        {
            EltadorViews = container.Resolve<RhinoEmbeddedDataObjects>(new DependencyOverride<EmbeddedDataObjectConfiguration>(EltadorViewsConfig));
            VisualSettingPresets = container.Resolve<RhinoEmbeddedDataObjects>(new DependencyOverride<EmbeddedDataObjectConfiguration>(SettingsPresetsConfig));
            CollaborationIssues = container.Resolve<RhinoEmbeddedDataObjects>(new DependencyOverride<EmbeddedDataObjectConfiguration>(CollaborationIssuesConfig));
            SiteContextConfiguration = container.Resolve<RhinoEmbeddedDataObjects>(new DependencyOverride<EmbeddedDataObjectConfiguration>(SiteContextConfigurationConfig));
            SiteContextData = container.Resolve<RhinoEmbeddedDataObjects>(new DependencyOverride<EmbeddedDataObjectConfiguration>(SiteContextDataConfig));
        }

        public ICadEmbeddedDataObjects EltadorViews { get; }
        public ICadEmbeddedDataObjects VisualSettingPresets { get; }
        public ICadEmbeddedDataObjects CollaborationIssues { get; }
        public ICadEmbeddedDataObjects SiteContextConfiguration { get; }
        public ICadEmbeddedDataObjects SiteContextData { get; }
    }

    public class RhinoEmbeddedDataForDocument : Disposable
    {
        public RhinoEmbeddedDataObjectsForDocument EltadorViews { get; } = new RhinoEmbeddedDataObjectsForDocument();
        public RhinoEmbeddedDataObjectsForDocument VisualSettingPresets { get; } = new RhinoEmbeddedDataObjectsForDocument();
        public RhinoEmbeddedDataObjectsForDocument CollaborationIssues { get; } = new RhinoEmbeddedDataObjectsForDocument();
        public RhinoEmbeddedDataObjectsForDocument SiteContextConfiguration { get; } = new RhinoEmbeddedDataObjectsForDocument();
        public RhinoEmbeddedDataObjectsForDocument SiteContextData { get; } = new RhinoEmbeddedDataObjectsForDocument();

        protected override void Dispose(bool disposing)
        {
            EltadorViews.Dispose();
            VisualSettingPresets.Dispose();
            CollaborationIssues.Dispose();
            SiteContextConfiguration.Dispose();
            SiteContextData.Dispose();
        }

        public System.Collections.Generic.List<global::Rhino.Collections.ArchivableDictionary> UnknownData { get; } = new System.Collections.Generic.List<global::Rhino.Collections.ArchivableDictionary>();
    }
}
