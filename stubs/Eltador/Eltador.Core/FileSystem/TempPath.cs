// Stand-in for the product's temp-folder helper (Eltador.FileSystem.TempPath).
namespace Eltador.FileSystem;

public static class TempPath
{
    /// <summary>The current user's temporary folder.</summary>
    public static string GetTempPath() => Path.GetTempPath();
}
