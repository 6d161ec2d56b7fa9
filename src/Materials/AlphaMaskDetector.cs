/*
 * Decides whether an image file can carry transparency by decoding it with WPF and checking its
 * pixel format against a fixed list. The public overloads turn a path or a file-path texture
 * source into a stream from the injected file system provider, and the private stream overload
 * does the decoding. Missing, empty or unreadable inputs all come back as false, and load failures
 * are logged.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Eltador.FileSystem;

namespace Eltador.Rhino.Plugin.Materials
{
    /// <summary>
    /// A tool to detect if an image has an alpha channel.
    /// </summary>
    public class AlphaMaskDetector : IAlphaMaskDetector
    {
        /// <summary>
        /// Indexed formats count as alpha-capable whatever their palette holds.
        /// </summary>
        private static PixelFormat[] PixelFormatsWithAlpha => new[]
        {
            PixelFormats.Bgra32,
            PixelFormats.Pbgra32,
            PixelFormats.Prgba128Float,
            PixelFormats.Rgba128Float,
            PixelFormats.Rgba64,
            PixelFormats.Indexed8,
            PixelFormats.Indexed4
        };

        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ILogger _logger;

        public AlphaMaskDetector(IFileSystemProvider fileSystemProvider, ILogger logger)
        {
            _fileSystemProvider = fileSystemProvider;
            _logger = logger;
        }

        public bool HasAlphaChannel(string filepath)
        {
            // Null or empty paths return false without logging.
            if (string.IsNullOrEmpty(filepath))
            {
                return false;
            }

            try
            {
                if (!_fileSystemProvider.Exists(filepath))
                {
                    return false;
                }

                using (var stream = _fileSystemProvider.OpenRead(filepath))
                {
                    // The image types are only touched in the method called here, so that a missing
                    // imaging library fails inside this try.
                    return HasAlphaChannel(stream);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a decode error, is logged at Debug level and reported as
                // no alpha.
                _logger.LogException(e, $"Could not load image file {filepath}", LogLevel.Debug);
                return false;
            }
        }

        public bool HasAlphaChannel(Cad.Materials.TextureSource texture)
        {
            // The cast accepts only file-path sources and runs before the string overload's try.
            return HasAlphaChannel(((Cad.Materials.FilepathTextureSource)texture).Filepath);
        }

        private static bool HasAlphaChannel(System.IO.Stream stream)
        {
            var source = BitmapTools.Load(stream);
            return PixelFormatsWithAlpha.Contains(source.Format);
        }
    }
}
