// Stand-in for the product's file-system access (Eltador.FileSystem.NativeFileSystemProvider): the machine's real file system.
namespace Eltador.FileSystem;

public class NativeFileSystemProvider : IFileSystemProvider
{
    /// <summary>Whether a file exists at <paramref name="filePath"/>.</summary>
    public bool Exists(string filePath) => File.Exists(filePath);

    public Stream OpenRead(string filePath) => File.OpenRead(filePath);

    public byte[] ReadAllBytes(string filePath) => File.ReadAllBytes(filePath);

    /// <summary>The direct subdirectories; a missing directory throws, as the file system does.</summary>
    public IEnumerable<string> GetDirectories(string directoryPath) => Directory.GetDirectories(directoryPath);

    /// <summary>The files matching <paramref name="searchPattern"/>, found lazily while the caller enumerates.</summary>
    public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, SearchOption searchOption) =>
        Directory.EnumerateFiles(directoryPath, searchPattern, searchOption);

    /// <summary>Deletes the directory with all its content, if it exists.</summary>
    public void DeleteDirectoryIfExists(string directoryPath)
    {
        if (Directory.Exists(directoryPath))
        {
            Directory.Delete(directoryPath, recursive: true);
        }
    }
}
