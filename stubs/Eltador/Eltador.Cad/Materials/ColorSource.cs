// Stand-in for the product's colour source (Eltador.Cad.Materials.ColorSource): a colour that may be given indirectly and resolves to a linear colour.
using GlmSharp;

namespace Eltador.Cad.Materials;

public abstract class ColorSource
{
    public abstract dvec3 ToExplicit();
}
