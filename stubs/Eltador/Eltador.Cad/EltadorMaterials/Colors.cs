// Stand-in for the product's namespace Eltador.Materials.Colors, which the plug-in's RhinoMaterial imports; a namespace only
// exists in a referenced assembly through a type, and no type of it is used.
namespace Eltador.Materials.Colors;

public static class NamespaceAnchor
{
}
