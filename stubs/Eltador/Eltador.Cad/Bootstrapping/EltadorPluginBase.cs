// Stand-in for the product's plug-in start helpers (Eltador.Bootstrapping.EltadorPluginBase): logs the system and versions, and
// routes process-wide exceptions through the filters to the log. In the Cad project because it takes an ICadEnvironment.
using System.Runtime.InteropServices;
using Eltador.Cad;
using Microsoft.Extensions.Logging;

namespace Eltador.Bootstrapping;

public static class EltadorPluginBase
{
	public static void LogSystemInformation(ILogger logger)
	{
		logger.LogInformation(
			$"System: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), " +
			$"runtime {RuntimeInformation.FrameworkDescription} (CLR {Environment.Version}), " +
			$"{(Environment.Is64BitProcess ? "64" : "32")}-bit process, {Environment.ProcessorCount} processors, " +
			$"culture {System.Globalization.CultureInfo.CurrentCulture.Name}, UI culture {System.Globalization.CultureInfo.CurrentUICulture.Name}");
	}

	/// <summary>
	/// Logs unhandled exceptions and unobserved task exceptions of the process, unless a filter ignores them; a logged
	/// unobserved task exception is marked observed.
	/// </summary>
	public static void BindToGlobalEvents(ILogger logger, IGlobalEventsFilter[] filters)
	{
		AppDomain.CurrentDomain.UnhandledException += (_, e) =>
		{
			if (e.ExceptionObject is Exception exception && !filters.Any(f => f.ShouldIgnore(exception)))
				logger.LogException(exception, e.IsTerminating ? "Unhandled exception, the process ends." : "Unhandled exception.", LogLevel.Critical);
		};
		TaskScheduler.UnobservedTaskException += (_, e) =>
		{
			if (filters.Any(f => f.ShouldIgnore(e.Exception)))
				return;
			logger.LogException(e.Exception, "Unobserved task exception.");
			e.SetObserved();
		};
	}

	public static void LogVersionInformation(ICadEnvironment environment, ILogger logger)
	{
		logger.LogInformation(
			$"Host: {environment.HostBrandName} ({environment.HostCad}) {environment.SemanticHostVersion.ToInformationalString()}, " +
			$"semantic version {environment.SemanticHostVersion.ToSemanticString()}; " +
			$"Eltador libraries {typeof(ICadEnvironment).Assembly.GetName().Version}");
	}
}
