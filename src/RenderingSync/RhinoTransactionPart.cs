/*
 * Folds a sequence of add, modify and delete calls into one net change per Guid. Each id is held
 * in at most one of the added, modified and deleted sets. Unexpected sequences are logged with the
 * calling member's name, and the last element passed in wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Eltador.Rhino.Plugin.RenderingSync;

public class RhinoTransactionPart<T>
{
    private readonly Dictionary<Guid, T> _addedElements = new();
    private readonly HashSet<Guid> _deletedElementIds = new();
    private readonly Dictionary<Guid, T> _modifiedElements = new();

    public bool HasChanges => _addedElements.Count > 0 || _modifiedElements.Count > 0 || _deletedElementIds.Count > 0;
    /// <summary>
    /// Modified elements appear in both NewElements and RemovedElementIds, so a consumer can apply
    /// them as a removal followed by a re-add.
    /// </summary>
    public IEnumerable<T> NewElements => _addedElements.Values.Concat(_modifiedElements.Values);
    public IEnumerable<T> ModifiedElements => _modifiedElements.Values;
    public IEnumerable<Guid> RemovedElementIds => _deletedElementIds.Concat(_modifiedElements.Keys);
    public IReadOnlyDictionary<Guid, T> Added => _addedElements;
    public IReadOnlyDictionary<Guid, T> Modified => _modifiedElements;
    public IEnumerable<Guid> Deleted => _deletedElementIds;

    public void Add(Guid id, T element, ILogger logger, [CallerMemberName]string? methodName = null)
    {
        // A delete followed by an add becomes a modify. The element then shows up in both
        // NewElements and RemovedElementIds.
        if (_deletedElementIds.Remove(id))
        {
            // was Deleted - now modified
            _modifiedElements[id] = element;
        }
        else if (_addedElements.Remove(id))
        {
            // was added after add - shouldn't happen
            logger.LogWarning(methodName + ": Add after Add");
            _addedElements[id] = element;
        }
        else if (_modifiedElements.Remove(id))
        {
            // was Modified after Add - shouldn't happen
            logger.LogWarning(methodName + ": Add after Modify");
            _modifiedElements[id] = element;
        }
        else
        {
            _addedElements[id] = element;
        }
    }

    public void Modify(Guid id, T element, ILogger logger, [CallerMemberName]string? methodName = null)
    {
        // A delete followed by a modify also becomes a modify.
        if (_deletedElementIds.Remove(id))
        {
            // was deleted - can happen for example when a definition that was earlier deleted is now restored with an undo.
            logger.LogDebug(methodName + ": Modify after Delete");
            _modifiedElements[id] = element;
        }
        else if (_addedElements.Remove(id))
        {
            _addedElements[id] = element;
        }
        else
        {
            _modifiedElements[id] = element;
        }
    }

    public void Delete(Guid id, ILogger logger, [CallerMemberName]string? methodName = null)
    {
        if (_deletedElementIds.Contains(id))
        {
            // was already deleted - shouldn't happen
            logger.LogWarning(methodName + ": Delete after Delete");
        }
        else if (!_addedElements.Remove(id))
        {
            _modifiedElements.Remove(id);
            _deletedElementIds.Add(id);
        }
    }

    /// <summary>
    /// Looks only in the modified set, so added elements return false. Throws InvalidCastException
    /// when the stored element is not a TObject.
    /// </summary>
    public bool TryGetModified<TObject>(Guid id, out TObject? obj) where TObject : T
    {
        if (_modifiedElements.TryGetValue(id, out var element))
        {
            obj = (TObject)element;
            return true;
        }

        obj = default;
        return false;
    }

    public bool IsDeleted(Guid id)
    {
        return _deletedElementIds.Contains(id);
    }
}
