using System;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public class EmbeddedDataObjectConfiguration
    {
        public Func<RhinoEmbeddedDataForDocument, RhinoEmbeddedDataObjectsForDocument> Selector { get; init; }
        public string StorageName { get; init; }
        public string StorageWithScopeName { get; init; }
    }
}
