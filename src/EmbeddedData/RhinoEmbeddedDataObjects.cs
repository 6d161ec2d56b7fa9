/*
 * Gives read and write access on a Rhino document to one kind of embedded data, chosen by its
 * configuration. Every access goes through GetDataContainer, which checks the calling thread and
 * uses the configuration's Selector to pick the container. Writes apply a batch of set and delete
 * operations and collect what actually changed. They then pass those changes, the shared event
 * queue and the DataObjectsModified handlers to a helper, and flag the document as modified when
 * the helper returns true.
 */
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Threading;
using Rhino;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public partial class RhinoEmbeddedDataObjects : ICadEmbeddedDataObjects
    {
        private readonly EmbeddedDataObjectConfiguration _configuration;
        private readonly ICadDispatcher _dispatcher;
        private readonly ISynchronizedEventQueue _eventQueue;

        public event EventHandler<DataObjectsModifiedEventArgs> DataObjectsModified;

        public RhinoEmbeddedDataObjects(EmbeddedDataObjectConfiguration configuration, ICadDispatcher dispatcher,
            ISynchronizedEventQueue eventQueue)
        {
            _configuration = configuration;
            _dispatcher = dispatcher;
            _eventQueue = eventQueue;
        }

        #region ICadEmbeddedDataObjects implementation

        public DataObject[] GetAllStoredData(ICadDocument document)
        {
            // Returns a new array, so later changes to the container do not affect it.
            return GetDataContainer(document).GetAllStoredData()
                .Select(x => new DataObject(x.Item1, x.Item2)).ToArray();
        }

        public DataObject GetStoredData(ICadDocument document, DataObjectIdentifier identifier)
        {
            // A missing identifier gives null rather than an exception.
            return GetDataContainer(document).TryGetStoredData(identifier, out var data)
                ? new DataObject(identifier, data)
                : null;
        }

        public Task ExecuteOperationsAsync(ICadDocument document, CadEmbeddedDataOperation[] operations)
        {
            // The operations run inside the dispatcher call, so the thread check in
            // GetDataContainer happens wherever the dispatcher runs the work, not on the caller's
            // thread.
            return _dispatcher.InvokeAndFlushAsync(_eventQueue, () => ExecuteOperations(document, operations));
        }

        public void ExecuteOperations(ICadDocument document, CadEmbeddedDataOperation[] operations)
        {
            // The container is fetched first, so this synchronous method must be called on a
            // thread that GetDataContainer accepts.
            var existingData = GetDataContainer(document);
            // Filter out empty operations
            var effectiveOperations = CadEmbeddedDataOperationsUtils.GetEffectiveOperations(
                    existingData.GetAllStoredData().Select(storedData => storedData.Item1).ToArray(), operations);
            // Only operations that changed stored data end up in these lists, and the lists feed
            // the change notification.
            var newData = new List<DataObject>();
            var changedData = new List<DataObject>();
            var deletedData = new List<DataObjectIdentifier>();
            foreach (var operation in effectiveOperations)
            {
                switch (operation)
                {
                    case SetEmbeddedDataOperation setOperation:
                        {
                            var dataObject = setOperation.DataObject;
                            // Example: storing "x" under a new id gives Added. Storing "x" again
                            // gives NoChange, and nothing is reported. Storing "y" after that
                            // gives Modified.
                            var storeResult = existingData.StoreData(dataObject.Identifier, dataObject.Data);
                            switch (storeResult)
                            {
                                case RhinoEmbeddedDataObjectsForDocument.StoreResult.NoChange:
                                    break;
                                case RhinoEmbeddedDataObjectsForDocument.StoreResult.Added:
                                    newData.Add(dataObject);
                                    break;
                                case RhinoEmbeddedDataObjectsForDocument.StoreResult.Modified:
                                    changedData.Add(dataObject);
                                    break;
                                default:
                                    // Reached only if StoreResult gains a value that is not
                                    // handled here.
                                    throw new ArgumentException(
                                        string.Format("Invalid result of StoreData: {0}", storeResult));
                            }
                        }
                        break;
                    case DeleteEmbeddedDataOperation deleteOperation:
                        {
                            var identifier = deleteOperation.Identifier;
                            // Deleting an id that isn't stored returns false and is not reported.
                            if (existingData.DeleteData(identifier))
                            {
                                deletedData.Add(identifier);
                            }
                        }
                        // Operation types other than set and delete are passed over without
                        // effect.
                        break;
                }
            }

            // The three change arrays, the event queue, the handlers and this object go to the
            // helper together. The document is flagged only when the helper returns true.
            if (CadEmbeddedDataOperationsUtils.InvokeDataObjectsModified(document, newData.ToArray(),
                changedData.ToArray(), deletedData.ToArray(), _eventQueue, DataObjectsModified, this))
            {
                MarkAsModified(document);
            }
        }

        private RhinoEmbeddedDataObjectsForDocument GetDataContainer(ICadDocument document)
        {
            // Retrieves the container all data managed by this object
            // Can only be called from the main thread!
            var rhinoDocument = (RhinoDocument)document;
            // The cast above throws InvalidCastException for any ICadDocument that isn't a
            // RhinoDocument. VerifyAccess runs before the container is reached.
            rhinoDocument.VerifyAccess();
            // The Selector picks this configuration's container out of the document's embedded
            // data.
            return _configuration.Selector(rhinoDocument.EmbeddedData);
        }

        /// <summary>
        /// Setting Modified makes Rhino treat the document as having unsaved changes.
        /// </summary>
        private void MarkAsModified(ICadDocument document)
        {
            // Marks the document as modified
            ((RhinoDocument)document).Document.Modified = true;
        }

        #endregion
    }
}
