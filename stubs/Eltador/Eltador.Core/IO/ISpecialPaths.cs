// Stand-in for the product's well-known folders (Eltador.IO.ISpecialPaths).
namespace Eltador.IO;

public interface ISpecialPaths
{
    string ResourcesDirectory { get; }
}
