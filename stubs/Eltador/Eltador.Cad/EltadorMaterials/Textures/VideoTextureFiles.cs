// Stand-in for the product's video texture check (Eltador.Materials.Textures): tells video files from images by extension.
namespace Eltador.Materials.Textures;

public static class VideoTextureFiles
{
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".webm", ".mpg", ".mpeg",
    };

    public static bool IsVideoTextureFile(this string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        return VideoExtensions.Contains(Path.GetExtension(filePath));
    }
}
