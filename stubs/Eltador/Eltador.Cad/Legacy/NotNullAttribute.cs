// Stand-in for the product's old code annotation (Eltador.Cad.Annotations.NotNullAttribute): marks a parameter that must not be null; it has no effect when the code runs.
namespace Eltador.Cad.Annotations;

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class NotNullAttribute : Attribute
{
}
