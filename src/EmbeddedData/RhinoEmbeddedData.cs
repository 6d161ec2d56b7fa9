/*
 * Exposes each kind of add-in data kept inside a Rhino document as its own
 * ICadEmbeddedDataObjects. Each kind has one static configuration that names its unscoped and
 * scoped storage sections and selects its container in the document's
 * RhinoEmbeddedDataForDocument. The constructor resolves one RhinoEmbeddedDataObjects per
 * configuration from the service provider. Configurations is a computed property, so it builds a
 * fresh array on each access and reads the static fields after they are initialized, even though
 * it is declared above them. Adding a kind touches a configuration field, the Configurations list,
 * a property and a constructor line here, plus a matching property and Dispose call in
 * RhinoEmbeddedDataForDocument.
 */
using Eltador.Bootstrapping;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Rhino;
using Rhino.FileIO;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    /// <summary>
    /// Rhino specific implementation of the <see cref="ICadEmbeddedData"/> interface.
    /// Unlike the <see cref="RhinoDoc"/> API, this interface allows storing arbitrary text data inside Rhino documents.
    /// For compatibility reasons this is done by repurposing the embedded user data storage of Rhino files,
    /// which in turn relies on being able to serialize Rhino specific data structures (<see cref="Rhino.Collections.ArchivableDictionary"/>).
    /// For more information see <see cref="RhinoEmbeddedDataObjects"/>.
    /// </summary>
    public class RhinoEmbeddedData : ICadEmbeddedData
    {
        /// <summary>
        /// Gets all available configurations.
        /// Make sure to add and handle new configurations in any place where <see cref="Configurations"/> is called.
        /// </summary>
        public static EmbeddedDataObjectConfiguration[] Configurations =>
        [
            EltadorViewsConfig,
            SettingsPresetsConfig,
            CollaborationIssuesConfig,
            SiteContextConfigurationConfig,
            SiteContextDataConfig,
            BuildingPerformanceConfig,
            RoomDetectionConfig,
            LightPresetsConfig
        ];

        /// <summary>
        /// Each call must pair a property with the configuration of the same kind. Swapping two
        /// configurations would make a property read and write another kind's container.
        /// </summary>
        public RhinoEmbeddedData(IServiceProvider container)
        {
            // Retrieve embedded data access for all existing types from container while passing the correct configuration for each.
            EltadorViews = container.Resolve<RhinoEmbeddedDataObjects>(DependencyOverride.Create(EltadorViewsConfig));
            VisualSettingPresets = container.Resolve<RhinoEmbeddedDataObjects>(DependencyOverride.Create(SettingsPresetsConfig));
            CollaborationIssues = container.Resolve<RhinoEmbeddedDataObjects>(DependencyOverride.Create(CollaborationIssuesConfig));
            SiteContextConfiguration = container.Resolve<RhinoEmbeddedDataObjects>(DependencyOverride.Create(SiteContextConfigurationConfig));
            SiteContextData = container.Resolve<RhinoEmbeddedDataObjects>(DependencyOverride.Create(SiteContextDataConfig));
            BuildingPerformance = container.Resolve<RhinoEmbeddedDataObjects>(DependencyOverride.Create(BuildingPerformanceConfig));
            RoomDetection = container.Resolve<RhinoEmbeddedDataObjects>(DependencyOverride.Create(RoomDetectionConfig));
            LightPresets = container.Resolve<RhinoEmbeddedDataObjects>(DependencyOverride.Create(LightPresetsConfig));
        }

        #region Configurations

        /// <summary>
        /// Currently only shared plugin data was stored with the following configuration.
        /// The setup can change in the future.
        /// 
        /// Background: Rhino does not allow for any embedded data written by a plugin the be split into multiple sub keys.
        ///             Therefore, all plugin data had to be rolled together into one single data caller "StorageName".
        ///
        ///             Later on, support for "scoped" data storages was added.
        ///             The plugin is already using this system with the new storage name "Eltador.EltadorViews.Scoped".
        ///            
        ///             To store additional data (e.g. in shared plugin exception storage mode), a new scoped storage name must be used to make sure
        ///             that old Eltador versions skip the new section instead of erasing it.
        ///
        /// Note: Storing the data is the only part which has to be "unscoped"-backward-compatible. Reading the data can also read newer scoped data
        /// (it ignores the scope). This means that storage can be changed to use a completely different storage mechanism
        /// when it's decided that due to some operation, the data can't be stored unscoped. E.g., the .3dm file may be converted by a "save as 3dm 4.0"
        /// operation, and still the scoped data can be preserved in the new file.
        /// </summary>
        private static readonly EmbeddedDataObjectConfiguration EltadorViewsConfig = new()
        {
            StorageName = "Eltador.EltadorViews",
            StorageWithScopeName = "Eltador.EltadorViews.Scoped",
            Selector = x => x.EltadorViews
        };

        /// <summary>
        /// Follows the same pattern as EltadorViewsConfig: an unscoped name, that name with
        /// ".Scoped" appended, and a Selector for the container of the same name.
        /// </summary>
        private static readonly EmbeddedDataObjectConfiguration SettingsPresetsConfig = new()
        {
            StorageName = "Eltador.EmbeddedSettings",
            StorageWithScopeName = "Eltador.EmbeddedSettings.Scoped",
            Selector = x => x.VisualSettingPresets
        };

        /// <summary>
        /// Each Selector must return a distinct container. Two configurations that select the same
        /// one would share and overwrite each other's entries.
        /// </summary>
        private static readonly EmbeddedDataObjectConfiguration CollaborationIssuesConfig = new()
        {
            StorageName = "Eltador.CollaborationIssues",
            StorageWithScopeName = "Eltador.CollaborationIssues.Scoped",
            Selector = x => x.CollaborationIssues
        };

        /// <summary>
        /// The storage names say SiteModel while the property is SiteContextConfiguration. The
        /// storage names are what identify the sections, so they need not match the property names.
        /// </summary>
        private static readonly EmbeddedDataObjectConfiguration SiteContextConfigurationConfig = new()
        {
            StorageName = "Eltador.SiteModelConfiguration",
            StorageWithScopeName = "Eltador.SiteModelConfiguration.Scoped",
            Selector = x => x.SiteContextConfiguration
        };

        /// <summary>
        /// Also uses the SiteModel prefix, but under its own section names, separate from those of
        /// SiteContextConfigurationConfig.
        /// </summary>
        private static readonly EmbeddedDataObjectConfiguration SiteContextDataConfig = new()
        {
            StorageName = "Eltador.SiteModelData",
            StorageWithScopeName = "Eltador.SiteModelData.Scoped",
            Selector = x => x.SiteContextData
        };

        private static readonly EmbeddedDataObjectConfiguration BuildingPerformanceConfig = new()
        {
            StorageName = "Eltador.BuildingPerformance",
            StorageWithScopeName = "Eltador.BuildingPerformance.Scoped",
            Selector = x => x.BuildingPerformance
        };

        private static readonly EmbeddedDataObjectConfiguration RoomDetectionConfig = new()
        {
            StorageName = "Eltador.RoomDetection",
            StorageWithScopeName = "Eltador.RoomDetection.Scoped",
            Selector = x => x.RoomDetection
        };

        /// <summary>
        /// LightPresets is the last entry of Configurations; any kind added after it needs its own
        /// entry there as well.
        /// </summary>
        private static readonly EmbeddedDataObjectConfiguration LightPresetsConfig = new()
        {
            StorageName = "Eltador.LightPresets",
            StorageWithScopeName = "Eltador.LightPresets.Scoped",
            Selector = x => x.LightPresets
        };

        #endregion

        #region ICadEmbeddedData implementation

        /// <summary>
        /// These properties are set once in the constructor and never replaced, so all callers
        /// share one instance per kind for the life of this object.
        /// </summary>
        public ICadEmbeddedDataObjects EltadorViews { get; }
        public ICadEmbeddedDataObjects VisualSettingPresets { get; }
        public ICadEmbeddedDataObjects CollaborationIssues { get; }
        public ICadEmbeddedDataObjects SiteContextConfiguration { get; }
        public ICadEmbeddedDataObjects SiteContextData { get; }
        public ICadEmbeddedDataObjects BuildingPerformance { get; }
        public ICadEmbeddedDataObjects RoomDetection { get; }
        public ICadEmbeddedDataObjects LightPresets { get; }

        #endregion
    }
}
