// Stand-in for the product's constants (Eltador.Constants): names used by the Rhino plug-in for branding and log files.
namespace Eltador;

public static class Constants
{
    public static class Rhino
    {
        /// <summary>The host's brand name, as shown in log lines, help texts and version strings.</summary>
        public static string BrandName => "Rhino";

        /// <summary>Suffix of the boot-error log file written when the normal logging is not available yet.</summary>
        public static string BootErrorLogSuffix => "Rhino";

        /// <summary>Name of the logs directory and prefix of the log files.</summary>
        public static string LogsDirectoryNameAndFilePrefix => "Eltador.Rhino";
    }
}
