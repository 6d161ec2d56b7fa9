// Stand-in for the product's flat world (Eltador.Cad.FlatWorld): the exported tree seen as a list of placed contents, each
// with an id that the export's context maps back to the path of instance ids from the root to it.
using Eltador.Cad.ExportedWorld;
using GlmSharp;

namespace Eltador.Cad.FlatWorld;

public interface IFlatWorldHandle
{
    Eltador.Cad.ExportedWorld.ExportedWorld World { get; }

    /// <summary>Every content of the tree with its world transformation, in tree order.</summary>
    IReadOnlyList<FlatWorldContent> Contents { get; }
}

public class FlatWorldHandle : IFlatWorldHandle
{
    private readonly Lazy<IReadOnlyList<FlatWorldContent>> _contents;

    public FlatWorldHandle(Eltador.Cad.ExportedWorld.ExportedWorld world, FlatWorldContext context)
    {
        World = world;
        _contents = new Lazy<IReadOnlyList<FlatWorldContent>>(() => Flatten(world, context));
    }

    public Eltador.Cad.ExportedWorld.ExportedWorld World { get; }

    public IReadOnlyList<FlatWorldContent> Contents => _contents.Value;

    private static IReadOnlyList<FlatWorldContent> Flatten(Eltador.Cad.ExportedWorld.ExportedWorld world, FlatWorldContext context)
    {
        var contents = new List<FlatWorldContent>();
        if (world.Geometry != null)
        {
            Visit(world.Geometry, dmat4.Identity, new List<ExportId>(), context, contents);
        }

        return contents;
    }

    /// <summary>
    /// Transformations multiply from the root down.
    /// </summary>
    private static void Visit(ExportedModelInstance instance, dmat4 parentTransformation, List<ExportId> path,
        FlatWorldContext context, List<FlatWorldContent> contents)
    {
        path.Add(instance.Id);

        var transformation = parentTransformation * instance.Transformation;
        var definition = instance.Definition;
        if (definition?.Content != null)
        {
            contents.Add(new FlatWorldContent
            {
                Id = context.MapInstancePath(path.ToArray()),
                Content = definition.Content,
                Transformation = transformation,
            });
        }

        foreach (var subInstance in definition?.SubInstances ?? [])
        {
            Visit(subInstance, transformation, path, context, contents);
        }

        path.RemoveAt(path.Count - 1);
    }
}

public class FlatWorldContent
{
    public FlatWorldContentInstanceId Id { get; init; }
    public ExportedContent Content { get; init; }

    /// <summary>From the content's frame into the world (renderer) frame.</summary>
    public dmat4 Transformation { get; init; }
}

public readonly struct FlatWorldContentInstanceId : IEquatable<FlatWorldContentInstanceId>
{
    public FlatWorldContentInstanceId(long value)
    {
        Value = value;
    }

    public long Value { get; }

    public bool Equals(FlatWorldContentInstanceId other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is FlatWorldContentInstanceId other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => $"#{Value}";
}

public class FlatWorldInstancePath
{
    public FlatWorldInstancePath(ExportId[] pathFromRootToLeaf)
    {
        PathFromRootToLeaf = pathFromRootToLeaf;
    }

    /// <summary>Ids of the instances from the root instance down to the one holding the content.</summary>
    public ExportId[] PathFromRootToLeaf { get; }
}

/// <summary>
/// Shared by all worlds of one export, so the same instance path keeps its id across world updates.
/// </summary>
public class FlatWorldContext
{
    private readonly object _lock = new();
    private readonly Dictionary<ExportId[], FlatWorldContentInstanceId> _ids = new(PathComparer.Instance);
    private readonly Dictionary<FlatWorldContentInstanceId, ExportId[]> _paths = new();
    private long _nextId = 1;

    public FlatWorldContentInstanceId MapInstancePath(ExportId[] pathFromRootToLeaf)
    {
        lock (_lock)
        {
            if (!_ids.TryGetValue(pathFromRootToLeaf, out var id))
            {
                id = new FlatWorldContentInstanceId(_nextId++);
                _ids[pathFromRootToLeaf] = id;
                _paths[id] = pathFromRootToLeaf;
            }

            return id;
        }
    }

    public FlatWorldInstancePath ReverseMapInstanceId(FlatWorldContentInstanceId id)
    {
        lock (_lock)
        {
            if (!_paths.TryGetValue(id, out var path))
            {
                throw new ArgumentException($"No flat world content has the id {id}.", nameof(id));
            }

            return new FlatWorldInstancePath((ExportId[])path.Clone());
        }
    }

    private sealed class PathComparer : IEqualityComparer<ExportId[]>
    {
        public static readonly PathComparer Instance = new();

        public bool Equals(ExportId[]? x, ExportId[]? y) => ReferenceEquals(x, y) || (x != null && y != null && x.SequenceEqual(y));

        public int GetHashCode(ExportId[] path)
        {
            var hash = 17;
            foreach (var id in path)
            {
                hash = hash * 31 + id.GetHashCode();
            }

            return hash;
        }
    }
}
