/*
 * Resolves texture file paths through the Rhino document's bitmap table and reports whether a
 * texture has an alpha channel. Each answer is remembered per path for the life of the session.
 * FindEmbeddedFile wraps TryFindFile and falls back to the path it was given. The TextureSource
 * overload of HasAlphaChannel routes file-based textures to the cached path check.
 */
using Eltador.Materials.Textures;
using Eltador.Cad.Materials;
using Eltador.Exceptions.Developer;
using Rhino;
using Rhino.PlugIns;

namespace Eltador.Rhino.Plugin.FileSystem
{
    public class FileFinderSession : IFileFinderSession
    {
        private readonly IAlphaMaskDetector _alphaMaskDetector;
        private readonly RhinoDoc _doc;
        private readonly ILogger _logger;

        /// <summary>
        /// Keys compare case-insensitively, so "A.png" and "a.PNG" share one detector result.
        /// </summary>
        private readonly Dictionary<string, bool> _alphaCache = new(StringComparer.InvariantCultureIgnoreCase);

        public FileFinderSession(IAlphaMaskDetector alphaMaskDetector, RhinoDoc doc, ILogger logger)
        {
            _alphaMaskDetector = alphaMaskDetector;
            _doc = doc;
            _logger = logger;
        }

        public bool TryFindFile(ref string filePath)
        {
            try
            {
                // Success is judged only by whether the out path is non-empty. The returned bitmap
                // entry is used only in the log message.
                var bitmap = _doc.Bitmaps.Find(filePath, false, out var result);

                if (!string.IsNullOrEmpty(result))
                {
                    filePath = result;
                    return true;
                }

                _logger.LogDebug($"Could not find bitmap {filePath}, entry: {bitmap?.FileName}");
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogException(ex);
            }
            catch (ArgumentException ex)
            {
                _logger.LogException(ex);
            }

            return false;
        }

        public string FindEmbeddedFile(string filePath)
        {
            // Null or empty input is returned unchanged, without a lookup.
            if (string.IsNullOrEmpty(filePath))
            {
                return filePath;
            }

            // Works on a copy so that the original path can still be returned when the lookup
            // fails.
            var file = filePath;

            if (TryFindFile(ref file))
            {
                return file;
            }

            return filePath;
        }

        public bool HasAlphaChannel(string filePath)
        {
            // The detector runs at most once per distinct path; later calls return the stored
            // result.
            if (!_alphaCache.TryGetValue(filePath, out var hasAlpha))
            {
                hasAlpha = _alphaMaskDetector.HasAlphaChannel(new FilepathTextureSource { Filepath = filePath });
                _alphaCache[filePath] = hasAlpha;
            }

            return hasAlpha;
        }

        public bool HasAlphaChannel(TextureSource texture)
        {
            switch (texture)
            {
                case null:
                    return false;
                case FilepathTextureSource filepathTextureSource:
                    return HasAlphaChannel(filepathTextureSource.Filepath);
                default:
                    // Only file-based sources are handled, and any other TextureSource kind
                    // throws. A null texture counts as having no alpha.
                    throw new ArgumentOutOfRangeException(nameof(texture));
            }
        }
    }
}
