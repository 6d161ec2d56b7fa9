/*
 * Names the pair of Rhino storage sections for one kind of embedded data and states which
 * container of a document's data it maps to.
 */
namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public class EmbeddedDataObjectConfiguration
    {
        /// <summary>
        /// Picks the container within a document's RhinoEmbeddedDataForDocument that this kind
        /// reads and writes.
        /// </summary>
        public Func<RhinoEmbeddedDataForDocument, RhinoEmbeddedDataObjectsForDocument> Selector { get; init; }

        /// <summary>
        /// Name of the data storage used by Rhino.
        /// </summary>
        public string StorageName { get; init; }

        /// <summary>
        /// Name of the data storage used by Rhino with added support for different scopes.
        /// </summary>
        public string StorageWithScopeName { get; init; }
    }
}
