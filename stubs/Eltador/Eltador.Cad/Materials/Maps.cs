// Stand-in for the product's namespace Eltador.Cad.Materials.Maps, which the plug-in's Bootstrapper imports; a namespace
// only exists in a referenced assembly through a type, and no type of it is used.
namespace Eltador.Cad.Materials.Maps;

public static class NamespaceAnchor
{
}
