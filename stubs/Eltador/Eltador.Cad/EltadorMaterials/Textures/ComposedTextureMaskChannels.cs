// Stand-in for the product's mask channel names (Eltador.Materials.Textures.ComposedTextureMaskChannels); the plug-in only
// imports it with "using static" and names none of its members.
namespace Eltador.Materials.Textures;

public static class ComposedTextureMaskChannels
{
}
