using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eltador.Rhino.Plugin.Documents;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public class RhinoEmbeddedDataObjectsForDocument : Disposable
    {
        public enum StoreResult
        {
            NoChange,
            Added,
            Modified
        }

        private Dictionary<(Guid id, string scope), string> _allData = new Dictionary<(Guid id, string scope), string>();
        private readonly ReaderWriterLockSlim _dataLock = new ReaderWriterLockSlim();

        public (Guid id, string scope, string data)[] GetAllStoredData()
        {
            _dataLock.EnterReadLock();
            try
            {
                return _allData.Select(x => (id: x.Key.id, scope: x.Key.scope, data: x.Value)).ToArray();
            }
            finally
            {
                _dataLock.ExitReadLock();
            }
        }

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

        public void Init(Dictionary<(Guid id, string scope), string> data)
        {
            _dataLock.EnterWriteLock();
            try
            {
                _allData = data;
            }
            finally
            {
                _dataLock.ExitWriteLock();
            }
        }

        protected override void Dispose(bool disposing)
        {
            _dataLock.Dispose();
        }
    }
}
