/*
 * Collects pending Rhino changes by kind. RhinoTransaction holds one RhinoTransactionPart per
 * element type plus a map of material assignments. Each part folds successive Add, Modify and
 * Delete calls for an id into one net state: added, modified or deleted. Consumers read
 * NewElements and RemovedElementIds, where a modification appears as removal of the id plus the
 * new element. Out-of-order or repeated calls are logged with the caller's member name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Materials;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Rendering;

public class RhinoTransaction
{
    public RhinoDoc Document { get; set; }
    public RhinoTransactionPart<RhinoObject> Objects { get; } = new();
    public RhinoTransactionPart<InstanceDefinition> Definitions { get; } = new();
    public RhinoTransactionPart<LightObject> Lights { get; } = new();
    public RhinoTransactionPart<RenderMaterial> RenderMaterials { get; } = new();
    public RhinoTransactionPart<Layer> Layers { get; } = new();
    public Dictionary<Guid, RenderMaterial> MaterialAssignments { get; } = new();
}

public class RhinoTransactionPart<T>
{
    /// <summary>
    /// Add, Modify and Delete keep each id in at most one of these three collections.
    /// </summary>
    private readonly Dictionary<Guid, T> _addedElements = new();
    private readonly HashSet<Guid> _deletedElementIds = new();
    private readonly Dictionary<Guid, T> _modifiedElements = new();

    public bool HasChanges => _addedElements.Count > 0 || _modifiedElements.Count > 0 || _deletedElementIds.Count > 0;
    /// <summary>
    /// Modified elements appear both here and, by id, in RemovedElementIds, so consumers can apply
    /// a modification as delete followed by re-add.
    /// </summary>
    public IEnumerable<T> NewElements => _addedElements.Values.Concat(_modifiedElements.Values);
    public IEnumerable<T> ModifiedElements => _modifiedElements.Values;
    public IEnumerable<Guid> RemovedElementIds => _deletedElementIds.Concat(_modifiedElements.Keys);

    public IReadOnlyDictionary<Guid, T> Added => _addedElements;
    public IReadOnlyDictionary<Guid, T> Modified => _modifiedElements;
    public IEnumerable<Guid> Deleted => _deletedElementIds;


    public void Add(Guid id, T element, ILogger logger, [System.Runtime.CompilerServices.CallerMemberName] string methodName = null)
    {
        // Delete then Add becomes a modification, e.g. Delete(a) then Add(a, x) leaves Modified[a]
        // = x and nothing deleted.
        if (_deletedElementIds.Remove(id))
        {
            _modifiedElements[id] = element;
            return;
        }

        // A repeated Add keeps the latest element and logs a warning.
        if (_addedElements.Remove(id))
        {
            logger.LogWarning(methodName + ": Add after Add");
            _addedElements[id] = element;
            return;
        }

        if (_modifiedElements.Remove(id))
        {
            logger.LogWarning(methodName + ": Add after Modify");
            _modifiedElements[id] = element;
            return;
        }

        _addedElements[id] = element;
    }

    public void Modify(Guid id, T element, ILogger logger, [System.Runtime.CompilerServices.CallerMemberName] string methodName = null)
    {
        // Delete then Modify also becomes a modification, logged only at debug level.
        if (_deletedElementIds.Remove(id))
        {
            logger.LogDebug(methodName + ": Modify after Delete");
            _modifiedElements[id] = element;
            return;
        }

        // Modifying an element added in this transaction keeps it an addition with the newer
        // element, so it is never reported as removed.
        if (_addedElements.Remove(id))
        {
            _addedElements[id] = element;
            return;
        }

        _modifiedElements[id] = element;
    }

    public void Delete(Guid id, ILogger logger, [System.Runtime.CompilerServices.CallerMemberName] string methodName = null)
    {
        if (_deletedElementIds.Contains(id))
        {
            logger.LogWarning(methodName + ": Delete after Delete");
            return;
        }

        // Deleting an element added in this transaction cancels it with no trace; otherwise any
        // pending modification is dropped and the id is marked deleted.
        if (!_addedElements.Remove(id))
        {
            _modifiedElements.Remove(id);
            _deletedElementIds.Add(id);
        }
    }

    /// <summary>
    /// The cast throws InvalidCastException if the stored element is not a TObject.
    /// </summary>
    public bool TryGetModified<TObject>(Guid id, out TObject obj) where TObject : T
    {
        if (_modifiedElements.TryGetValue(id, out var baseObj))
        {
            // The `as` operator has a slightly different behavior with generic types, that is harder to work with,
            // so let's do it this way.

            obj = (TObject) baseObj!;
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
