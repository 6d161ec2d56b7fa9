/*
 * Tells whether an image has an alpha channel, by its path or by its texture source.
 */
using Eltador.Cad.Materials;

namespace Eltador.Rhino.Plugin
{
    public interface IAlphaMaskDetector
    {
        bool HasAlphaChannel(string filepath);

        bool HasAlphaChannel(TextureSource texture);
    }
}
