// Stand-in for the product's plug-in registry (Eltador.Bootstrapping.ProcessPluginRegistration): which product plug-ins this process loaded.
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Eltador.Bootstrapping;

public static class ProcessPluginRegistration
{
    private static readonly HashSet<string> RegisteredPlugins = new();

    /// <summary>Records the plug-in as loaded in this process and logs the process it runs in.</summary>
    public static void RegisterPlugin(string pluginName, ILogger logger)
    {
        bool isNew;
        lock (RegisteredPlugins)
        {
            isNew = RegisteredPlugins.Add(pluginName);
        }

        using var process = Process.GetCurrentProcess();
        if (isNew)
            logger.LogInformation($"Plugin {pluginName} registered in process {process.ProcessName} ({process.Id}).");
        else
            logger.LogWarning($"Plugin {pluginName} was already registered in process {process.ProcessName} ({process.Id}).");
    }
}
