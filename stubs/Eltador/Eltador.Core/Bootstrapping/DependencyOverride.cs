// Stand-in for the product's resolve-time override (Eltador.Bootstrapping.DependencyOverride): a value for parameters of one static type.
namespace Eltador.Bootstrapping;

public sealed class DependencyOverride
{
    private DependencyOverride(Type type, object? value)
    {
        Type = type;
        Value = value;
    }

    /// <summary>The type the value stands for; it fills parameters of exactly this type.</summary>
    public Type Type { get; }

    public object? Value { get; }

    public static DependencyOverride Create<T>(T value) => new(typeof(T), value);
}
