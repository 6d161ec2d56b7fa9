using System.IO;
using System.Windows.Media.Imaging;

namespace Eltador.Rhino.Plugin.Materials
{
    /// <summary>
    ///     Some tools for working with Microsoft <see cref="BitmapSource"/>s.
    /// </summary>
    public static class BitmapTools
    {
        /// <summary>
        ///     Loads an image.
        /// </summary>
        public static BitmapSource Load(Stream stream)
        {
            var imageSource = new BitmapImage();
            imageSource.BeginInit();
            imageSource.StreamSource = stream;
            imageSource.CacheOption = BitmapCacheOption.None;
            imageSource.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            imageSource.EndInit();

            return imageSource;
        }
    }
}
