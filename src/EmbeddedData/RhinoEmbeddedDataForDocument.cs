/*
 * Holds one in-memory container per kind of embedded data for a single Rhino document, plus a list
 * of ArchivableDictionary values. Disposing this object disposes all the containers together.
 */
using Eltador.Exceptions.Developer;
using Rhino;
using Rhino.Collections;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public class RhinoEmbeddedDataForDocument : Disposable
    {
        protected override void Dispose(bool disposing)
        {
            // Each container owns a ReaderWriterLockSlim, so these calls release all eight locks.
            // A container added as a property also needs a line here.
            EltadorViews.Dispose();
            VisualSettingPresets.Dispose();
            CollaborationIssues.Dispose();
            SiteContextConfiguration.Dispose();
            SiteContextData.Dispose();
            BuildingPerformance.Dispose();
            RoomDetection.Dispose();
            LightPresets.Dispose();
        }

        public RhinoEmbeddedDataObjectsForDocument EltadorViews { get; } = new();
        public RhinoEmbeddedDataObjectsForDocument VisualSettingPresets { get; } = new();
        public RhinoEmbeddedDataObjectsForDocument CollaborationIssues { get; } = new();
        public RhinoEmbeddedDataObjectsForDocument SiteContextConfiguration { get; } = new();
        public RhinoEmbeddedDataObjectsForDocument SiteContextData { get; } = new();
        public RhinoEmbeddedDataObjectsForDocument BuildingPerformance { get; } = new();
        public RhinoEmbeddedDataObjectsForDocument RoomDetection { get; } = new();
        public RhinoEmbeddedDataObjectsForDocument LightPresets { get; } = new();

        /// <summary>
        /// Not disposed with the containers. It holds only Rhino ArchivableDictionary values and is
        /// not reached through any Selector.
        /// </summary>
        public List<ArchivableDictionary> UnknownData { get; } = new();
    }
}
