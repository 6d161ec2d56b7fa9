// Stand-in for the product's embedded data operations (Eltador.Cad.EmbeddedData.CadEmbeddedDataOperation, its set and delete
// kinds, and CadEmbeddedDataOperationsUtils, which reduces a batch to its effect and reports the changes).
using Eltador.Cad.Documents;
using Eltador.Threading;

namespace Eltador.Cad.EmbeddedData;

public abstract class CadEmbeddedDataOperation
{
}

public class SetEmbeddedDataOperation : CadEmbeddedDataOperation
{
    public SetEmbeddedDataOperation(DataObject dataObject)
    {
        DataObject = dataObject;
    }

    public DataObject DataObject { get; }
}

public class DeleteEmbeddedDataOperation : CadEmbeddedDataOperation
{
    public DeleteEmbeddedDataOperation(DataObjectIdentifier identifier)
    {
        Identifier = identifier;
    }

    public DataObjectIdentifier Identifier { get; }
}

public static class CadEmbeddedDataOperationsUtils
{
    /// <summary>
    /// Keeps only the last operation for each identifier (in the order of those last operations) and drops the deletion
    /// of an identifier that is not stored, so that applying the result changes the data as the whole batch would.
    /// </summary>
    public static IEnumerable<CadEmbeddedDataOperation> GetEffectiveOperations(DataObjectIdentifier[] existing,
        CadEmbeddedDataOperation[] operations)
    {
        var stored = new HashSet<DataObjectIdentifier>(existing);
        var last = new Dictionary<DataObjectIdentifier, int>();
        for (var i = 0; i < operations.Length; i++)
        {
            switch (operations[i])
            {
                case SetEmbeddedDataOperation set:
                    last[set.DataObject.Identifier] = i;
                    break;
                case DeleteEmbeddedDataOperation delete:
                    last[delete.Identifier] = i;
                    break;
            }
        }

        return last
            .OrderBy(entry => entry.Value)
            .Select(entry => operations[entry.Value])
            .Where(operation => operation is not DeleteEmbeddedDataOperation delete || stored.Contains(delete.Identifier))
            .ToArray();
    }

    /// <summary>
    /// Queues <paramref name="handler"/> with the changes when anything was added, changed or deleted, and says whether it did.
    /// </summary>
    public static bool InvokeDataObjectsModified(ICadDocument document, DataObject[] added, DataObject[] changed,
        DataObjectIdentifier[] deleted, ISynchronizedEventQueue queue, EventHandler<DataObjectsModifiedEventArgs> handler,
        object sender)
    {
        if (added.Length == 0 && changed.Length == 0 && deleted.Length == 0)
            return false;

        queue.Invoke(handler, sender, new DataObjectsModifiedEventArgs
        {
            Document = document,
            Added = added,
            Changed = changed,
            Deleted = deleted
        });
        return true;
    }
}
