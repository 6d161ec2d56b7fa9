/*
 * Keeps a document's embedded strings in a dictionary keyed by the pair of object id and scope,
 * guarded by a reader-writer lock. Lookups share the read lock, while storing and deleting take
 * the write lock. Each method releases its lock in a finally block, so the lock is freed even when
 * the method throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eltador.Rhino.Plugin.Documents;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public partial class RhinoEmbeddedDataObjectsForDocument : Disposable
    {
        public bool TryGetStoredData(Guid id, string scope, out string data)
        {
            _dataLock.EnterReadLock();
            try
            {
                return _allData.TryGetValue((id: id, scope: scope), out data);
            }
            finally
            {
                _dataLock.ExitReadLock();
            }
        }

        public StoreResult StoreData(Guid id, string scope, string data)
        {
            var key = (id: id, scope: scope);

            _dataLock.EnterWriteLock();
            try
            {
                // The result reports what changed: Added for a new key, NoChange when the same
                // string is stored again (the dictionary is left untouched), and Modified when a
                // different string is replaced.
                if (!_allData.TryGetValue(key, out string oldData))
                {
                    _allData[key] = data;
                    return StoreResult.Added;
                }
                else if (oldData == data)
                {
                    return StoreResult.NoChange;
                }
                else
                {
                    _allData[key] = data;
                    return StoreResult.Modified;
                }
            }
            finally
            {
                _dataLock.ExitWriteLock();
            }
        }

        public void DeleteData(Guid id, string scope)
        {
            var key = (id: id, scope: scope);

            _dataLock.EnterWriteLock();
            try
            {
                // Deleting a pair that isn't stored throws ArgumentException, and the write lock
                // is still released.
                if (!_allData.Remove(key))
                {
                    throw new ArgumentException("Embedded object doesn't exist.", "dataObjectId");
                }
            }
            finally
            {
                _dataLock.ExitWriteLock();
            }
        }
    }
}
