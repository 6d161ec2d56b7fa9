// Stand-in for the product's export id (Eltador.Cad.ExportedWorld.ExportId): identifies an exported definition, instance, face
// or material by any value with value equality (a Guid, a number, a tuple); default is Empty.
namespace Eltador.Cad.ExportedWorld;

public readonly struct ExportId : IEquatable<ExportId>
{
    public object Id { get; }

    public ExportId(object id)
    {
        Id = id;
    }

    public static ExportId Empty => default;
    public static ExportId NoMaterial { get; } = new(new SpecialId(nameof(NoMaterial)));
    public static ExportId UseParentMaterial { get; } = new(new SpecialId(nameof(UseParentMaterial)));
    public static ExportId SpecialRootInstance { get; } = new(new SpecialId(nameof(SpecialRootInstance)));
    public static ExportId SpecialRootDefinition { get; } = new(new SpecialId(nameof(SpecialRootDefinition)));
    public static ExportId SpecialLightsContainer { get; } = new(new SpecialId(nameof(SpecialLightsContainer)));

    public bool Equals(ExportId other) => Equals(Id, other.Id);
    public override bool Equals(object? obj) => obj is ExportId other && Equals(other);
    public override int GetHashCode() => Id?.GetHashCode() ?? 0;
    public static bool operator ==(ExportId left, ExportId right) => left.Equals(right);
    public static bool operator !=(ExportId left, ExportId right) => !left.Equals(right);

    public override string ToString() => Id?.ToString() ?? nameof(Empty);

    /// <summary>Equal only to itself, so no user value can collide with a special id.</summary>
    private sealed class SpecialId
    {
        private readonly string _name;

        public SpecialId(string name)
        {
            _name = name;
        }

        public override string ToString() => _name;
    }
}
