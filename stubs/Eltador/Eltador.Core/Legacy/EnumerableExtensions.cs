// Stand-in for the product's old sequence helper (Eltador.ExtensionMethods ForEach): runs an action on each element of a sequence, in order.
namespace Eltador.ExtensionMethods;

public static class EnumerableExtensions
{
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }
}
