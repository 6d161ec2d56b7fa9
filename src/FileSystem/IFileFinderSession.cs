/*
 * Resolves texture file paths for one document and tells whether a texture has an alpha channel.
 */
using Eltador.Cad.Materials;

namespace Eltador.Rhino.Plugin.FileSystem
{
    public interface IFileFinderSession
    {
        bool TryFindFile(ref string filePath);

        string FindEmbeddedFile(string filePath);

        bool HasAlphaChannel(string filePath);

        bool HasAlphaChannel(TextureSource texture);
    }
}
