// Stand-in for the product's file-system access (Eltador.FileSystem.IFileSystemProvider).
namespace Eltador.FileSystem;

public interface IFileSystemProvider
{
    bool Exists(string filePath);
    Stream OpenRead(string filePath);
    byte[] ReadAllBytes(string filePath);
    IEnumerable<string> GetDirectories(string directoryPath);
    IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, SearchOption searchOption);
    void DeleteDirectoryIfExists(string directoryPath);
}
