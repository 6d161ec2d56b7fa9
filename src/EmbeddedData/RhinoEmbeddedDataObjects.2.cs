using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Rhino.Plugin.Documents;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public partial class RhinoEmbeddedDataObjects : ICadEmbeddedDataObjects
    {
        private readonly EmbeddedDataObjectConfiguration _configuration;
        private readonly ICadDispatcher _cadDispatcher;
        private readonly ILogger _logger;

        public event EventHandler<DataObjectsModifiedEventArgs> DataObjectsModified;

        public RhinoEmbeddedDataObjects(EmbeddedDataObjectConfiguration configuration, ICadDispatcher cadDispatcher, ILogger logger)
        {
            _configuration = configuration;
            _cadDispatcher = cadDispatcher;
            _logger = logger;
        }

        public DataObject[] GetAllStoredData(ICadDocument document)
        {
            return GetDataContainer(document).GetAllStoredData().Select(x => new DataObject(new DataObjectIdentifier(document, x.id, x.scope), x.data)).ToArray();
        }

        public DataObject GetStoredData(DataObjectIdentifier dataObjectId)
        {
            if (GetDataContainer(dataObjectId.Document).TryGetStoredData(dataObjectId.Id, dataObjectId.Scope, out string data))
            {
                return new DataObject(dataObjectId, data);
            }

            return null;
        }

        public Task StoreDataAsync(DataObject dataObject)
        {
            return _cadDispatcher.InvokeAsync(() => StoreData(dataObject));
        }

        public Task DeleteDataAsync(DataObjectIdentifier dataObjectId)
        {
            return _cadDispatcher.InvokeAsync(() => DeleteData(dataObjectId));
        }

        private RhinoEmbeddedDataObjectsForDocument GetDataContainer(ICadDocument document)
        {
            var rhinoDocument = (RhinoDocument)document;
            rhinoDocument.VerifyAccess();
            return _configuration.Selector.Invoke(rhinoDocument.EmbeddedData);
        }

        private void MarkAsModified(ICadDocument document)
        {
            var rhinoDocument = ((RhinoDocument)document);
            rhinoDocument.Document.Modified = true;
        }
    }
}
