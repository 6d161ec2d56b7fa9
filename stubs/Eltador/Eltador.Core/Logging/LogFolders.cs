// Stand-in for the product's log locations (Eltador.Logging): the logs folder under the user's local application data.
namespace Eltador.Logging;

internal static class LogFolders
{
    /// <summary>&lt;local application data&gt;/Eltador/Logs, or the same under the temporary folder when there is no such folder.</summary>
    public static string Root
    {
        get
        {
            var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(localApplicationData))
                localApplicationData = Path.GetTempPath();
            return Path.Combine(localApplicationData, "Eltador", "Logs");
        }
    }
}
