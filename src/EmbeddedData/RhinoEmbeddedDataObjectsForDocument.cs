/*
 * Keeps one kind's embedded data for a document as a dictionary from identifier to text, guarded
 * by a ReaderWriterLockSlim. Reads can overlap, while stores, deletes and Init are exclusive.
 * StoreData reports whether a value was added, changed or already equal, which lets callers report
 * only real changes.
 */
using System.Threading;
using Eltador.Cad.EmbeddedData;
using Eltador.Exceptions.Developer;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public partial class RhinoEmbeddedDataObjectsForDocument : Disposable
    {
        protected override void Dispose(bool disposing)
        {
            // After disposal, any further lock call throws ObjectDisposedException, so no method
            // may be used once this object is disposed.
            _dataLock.Dispose();
        }

        /// <summary>
        /// Not readonly, because Init swaps the whole dictionary.
        /// </summary>
        private Dictionary<DataObjectIdentifier, string> _allData = new();
        private readonly ReaderWriterLockSlim _dataLock = new();

        public (DataObjectIdentifier, string)[] GetAllStoredData()
        {
            _dataLock.EnterReadLock();
            try
            {
                // Copies the entries into an array while the read lock is held, so the result can
                // be used after the lock is released.
                return _allData.Select(x => (x.Key, x.Value)).ToArray();
            }
            finally
            {
                _dataLock.ExitReadLock();
            }
        }

        public bool TryGetStoredData(DataObjectIdentifier identifier, out string data)
        {
            _dataLock.EnterReadLock();
            try
            {
                return _allData.TryGetValue(identifier, out data);
            }
            finally
            {
                _dataLock.ExitReadLock();
            }
        }

        public StoreResult StoreData(DataObjectIdentifier identifier, string data)
        {
            _dataLock.EnterWriteLock();
            try
            {
                if (!_allData.TryGetValue(identifier, out var existingData))
                {
                    _allData[identifier] = data;
                    return StoreResult.Added;
                }

                // Compares the string values ordinally, so an equal string counts as no change
                // even if it is a different instance.
                if (existingData == data)
                {
                    return StoreResult.NoChange;
                }

                _allData[identifier] = data;
                return StoreResult.Modified;
            }
            finally
            {
                _dataLock.ExitWriteLock();
            }
        }

        public bool DeleteData(DataObjectIdentifier identifier)
        {
            _dataLock.EnterWriteLock();
            try
            {
                return _allData.Remove(identifier);
            }
            finally
            {
                _dataLock.ExitWriteLock();
            }
        }

        public void Init(Dictionary<DataObjectIdentifier, string> data)
        {
            _dataLock.EnterWriteLock();
            try
            {
                // The given dictionary itself becomes the store, not a copy, and any entries held
                // before are dropped. Later changes made through the caller's reference bypass the
                // lock.
                _allData = data;
            }
            finally
            {
                _dataLock.ExitWriteLock();
            }
        }

        public enum StoreResult
        {
            NoChange,
            Added,
            Modified
        }
    }
}
