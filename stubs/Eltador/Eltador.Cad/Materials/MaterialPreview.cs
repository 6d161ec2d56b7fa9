// Stand-in for the product's material preview (Eltador.Cad.Materials.MaterialPreview): the kind and main linear colour shown in material lists.
using GlmSharp;

namespace Eltador.Cad.Materials;

public class MaterialPreview
{
    public MaterialType MaterialType { get; init; }
    public dvec3 Color { get; init; }
}
