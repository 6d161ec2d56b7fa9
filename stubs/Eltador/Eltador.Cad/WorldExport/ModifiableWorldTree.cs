// Stand-in for the product's editable export tree (Eltador.WorldExport.ModifiableWorldTree): holds the exported scene tree,
// finds definitions and instances by id and rebuilds the immutable records from the changed node up to the root.
using System.Runtime.CompilerServices;
using Eltador.Cad.ExportedWorld;

namespace Eltador.WorldExport;

public interface IModifiableWorldTree
{
    ExportedModelInstance RootInstance { get; }

    void Set(ExportedModelInstance root);
    ExportedModelDefinition GetDefinition(ExportId id);
    bool TryGetDefinition(ExportId id, out ExportedModelDefinition definition);
    bool TryGetInstance(ExportId id, out ExportedModelInstance instance);
    void Replace(ExportedModelDefinition oldDefinition, ExportedModelDefinition newDefinition);

    void UpdateAll(
        Func<ExportedModelDefinition, ExportedModelDefinition> updateDefinition,
        Func<ExportedModelInstance, ExportedModelInstance> updateInstance,
        Func<ExportedFace, ExportedFace> updateFace);
}

public class ModifiableWorldTree : IModifiableWorldTree
{
    private Dictionary<ExportId, ExportedModelDefinition>? _definitions;
    private Dictionary<ExportId, ExportedModelInstance>? _instances;

    public ExportedModelInstance RootInstance { get; private set; }

    public void Set(ExportedModelInstance root)
    {
        RootInstance = root;
        _definitions = null;
        _instances = null;
    }

    public ExportedModelDefinition GetDefinition(ExportId id)
    {
        if (!TryGetDefinition(id, out var definition))
        {
            throw new KeyNotFoundException($"The world has no definition {id}.");
        }

        return definition;
    }

    public bool TryGetDefinition(ExportId id, out ExportedModelDefinition definition)
    {
        BuildIndex();
        return _definitions!.TryGetValue(id, out definition);
    }

    public bool TryGetInstance(ExportId id, out ExportedModelInstance instance)
    {
        BuildIndex();
        return _instances!.TryGetValue(id, out instance);
    }

    /// <summary>
    /// Every use of the definition with the old one's id now refers to the new one.
    /// </summary>
    public void Replace(ExportedModelDefinition oldDefinition, ExportedModelDefinition newDefinition)
    {
        UpdateAll(d => d.Id == oldDefinition.Id ? newDefinition : d, i => i, f => f);
    }

    /// <summary>
    /// Walks the tree from the root. Each node is first passed to its function and then its children
    /// are walked (those of the returned node), so a replacement's own children are visited too. A
    /// definition used in several places is visited once; nodes whose parts all stay the same keep
    /// their identity.
    /// </summary>
    public void UpdateAll(
        Func<ExportedModelDefinition, ExportedModelDefinition> updateDefinition,
        Func<ExportedModelInstance, ExportedModelInstance> updateInstance,
        Func<ExportedFace, ExportedFace> updateFace)
    {
        if (RootInstance == null)
        {
            return;
        }

        var visited = new Dictionary<ExportedModelDefinition, ExportedModelDefinition>(ReferenceComparer<ExportedModelDefinition>.Instance);

        ExportedModelInstance UpdateInstance(ExportedModelInstance instance)
        {
            var updated = updateInstance(instance);
            if (updated.Definition == null)
            {
                return updated;
            }

            var definition = UpdateDefinition(updated.Definition);
            return ReferenceEquals(definition, updated.Definition) ? updated : updated with { Definition = definition };
        }

        ExportedModelDefinition UpdateDefinition(ExportedModelDefinition definition)
        {
            if (visited.TryGetValue(definition, out var done))
            {
                return done;
            }

            var updated = updateDefinition(definition);

            var subInstances = updated.SubInstances.Select(UpdateInstance).ToArray();
            var isSubInstancesChanged = !subInstances.SequenceEqual(updated.SubInstances, ReferenceComparer<ExportedModelInstance>.Instance);

            var content = updated.Content;
            if (content is ExportedGeometry geometry)
            {
                var faces = geometry.Faces.Select(updateFace).ToArray();
                if (!faces.SequenceEqual(geometry.Faces, ReferenceComparer<ExportedFace>.Instance))
                {
                    content = geometry with { Faces = faces };
                }
            }

            if (isSubInstancesChanged || !ReferenceEquals(content, updated.Content))
            {
                updated = updated with { SubInstances = subInstances, Content = content };
            }

            visited[definition] = updated;
            return updated;
        }

        Set(UpdateInstance(RootInstance));
    }

    private void BuildIndex()
    {
        if (_definitions != null)
        {
            return;
        }

        _definitions = new Dictionary<ExportId, ExportedModelDefinition>();
        _instances = new Dictionary<ExportId, ExportedModelInstance>();
        if (RootInstance != null)
        {
            AddToIndex(RootInstance);
        }
    }

    /// <summary>
    /// The first node met with an id is the one found; a shared definition is walked once.
    /// </summary>
    private void AddToIndex(ExportedModelInstance instance)
    {
        if (!_instances!.ContainsKey(instance.Id))
        {
            _instances[instance.Id] = instance;
        }

        var definition = instance.Definition;
        if (definition == null || _definitions!.ContainsKey(definition.Id))
        {
            return;
        }

        _definitions[definition.Id] = definition;
        foreach (var subInstance in definition.SubInstances)
        {
            AddToIndex(subInstance);
        }
    }

    private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        public static readonly ReferenceComparer<T> Instance = new();

        public bool Equals(T? x, T? y) => ReferenceEquals(x, y);
        public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
