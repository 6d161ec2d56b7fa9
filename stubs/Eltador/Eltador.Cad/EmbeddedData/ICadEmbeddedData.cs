// Stand-in for the product's embedded-data contract (Eltador.Cad.EmbeddedData.ICadEmbeddedData, ICadEmbeddedDataObjects):
// text data of the renderer stored inside host documents, one store per kind of data.
using Eltador.Cad.Documents;

namespace Eltador.Cad.EmbeddedData;

public interface ICadEmbeddedData
{
    ICadEmbeddedDataObjects EltadorViews { get; }
    ICadEmbeddedDataObjects VisualSettingPresets { get; }
    ICadEmbeddedDataObjects CollaborationIssues { get; }
    ICadEmbeddedDataObjects SiteContextConfiguration { get; }
    ICadEmbeddedDataObjects SiteContextData { get; }
    ICadEmbeddedDataObjects BuildingPerformance { get; }
    ICadEmbeddedDataObjects RoomDetection { get; }
    ICadEmbeddedDataObjects LightPresets { get; }
}

public interface ICadEmbeddedDataObjects
{
    event EventHandler<DataObjectsModifiedEventArgs> DataObjectsModified;

    DataObject[] GetAllStoredData(ICadDocument document);

    DataObject GetStoredData(ICadDocument document, DataObjectIdentifier identifier);

    Task ExecuteOperationsAsync(ICadDocument document, CadEmbeddedDataOperation[] operations);
}

public class DataObjectsModifiedEventArgs : EventArgs
{
    public ICadDocument Document { get; init; }

    public DataObject[] Added { get; init; }

    public DataObject[] Changed { get; init; }

    public DataObjectIdentifier[] Deleted { get; init; }
}
