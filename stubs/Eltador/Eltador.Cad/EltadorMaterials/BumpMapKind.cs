// Stand-in for the product's height map kinds (Eltador.Materials.BumpMapKind); stored as a number in render materials.
namespace Eltador.Materials;

public enum BumpMapKind
{
    Bump = 0,
    Normal = 1,
    Displacement = 2,
    Undefined = 3,
}
