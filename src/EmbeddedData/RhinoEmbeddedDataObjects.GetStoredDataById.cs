/*
 * Reads one embedded data object: the document's container looks it up by id and scope. A hit is
 * wrapped together with the identifier it was requested by, and a miss gives null.
 */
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
        public DataObject GetStoredData(DataObjectIdentifier dataObjectId)
        {
            if (GetDataContainer(dataObjectId.Document).TryGetStoredData(dataObjectId.Id, dataObjectId.Scope, out string data))
            {
                return new DataObject(dataObjectId, data);
            }

            return null;
        }
    }
}
