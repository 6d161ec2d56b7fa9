/*
 * Starts the add-on inside the host. The constructor rejects any host major version other than 8,
 * then sets up logging, a shared shutdown token and global event filters. It then fills and builds
 * the service container and starts the CAD consumer. CreateCommands, OnLoad and OnShutdown resolve
 * services from that container, so they depend on the constructor having finished. WriteDocument
 * and ReadDocument move the add-on's embedded data in and out of saved files.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Eltador.Async;
using Eltador.Bootstrapping;
using Eltador.Cad;
using Eltador.Cad.Remote.Logging;
using Eltador.Localization;
using Eltador.Logging;
using Eltador.Remote;
using Eltador.Rhino.Plugin.Debugging;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.EmbeddedData;
using Eltador.Rhino.Plugin.UserInterface;
using Eltador.Rhino.Plugin.UserInterface.Commands;
using Eltador.Settings;
using Eltador.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Rhino.FileIO;
using Rhino.PlugIns;
using Color = System.Drawing.Color;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using ServiceCollection = Microsoft.Extensions.DependencyInjection.ServiceCollection;

namespace Eltador.Rhino.Plugin;

public class EltadorRhinoPlugin : PlugIn
{
	private readonly Microsoft.Extensions.DependencyInjection.ServiceProvider _serviceProvider;
	private readonly IRhinoDocuments _documents;
	private readonly ILoggerFactory _loggerFactory;
	private readonly ILogger _logger;

	/// <summary>
	/// Reading the constant declared below is fine here because a const is fixed at compile time,
	/// not by initializer order.
	/// </summary>
	public static Guid PluginGuidIdentifier { get; } = new(PluginIdentifier);
	public const string PluginIdentifier = "ad538828-dfb1-46da-8ace-55e7208ecdcd";
	/// <summary>
	/// Compared with the host's major version; under any other value the constructor returns early
	/// and builds no services.
	/// </summary>
	internal const int PluginVersion = 8;

#pragma warning disable CS8618
	/// <summary>
	/// Passing null for the logger factory makes the constructor create its own log4net factory,
	/// and no container overrides or callbacks are applied. The warning is suppressed because the
	/// early-return path leaves the readonly fields unset.
	/// </summary>
	public EltadorRhinoPlugin()
		: this(cadConsumer: null, loggerFactory: null, containerOverrides: null, provideServiceProvider: null)
	{
		// Public parameterless constructor is required for Rhino plugin autodiscovery during build (Grasshopper plugin GHA)
	}
#pragma warning restore CS8618

	internal EltadorRhinoPlugin(ICadConsumer cadConsumer, ILoggerFactory loggerFactory,
		Action<Microsoft.Extensions.DependencyInjection.IServiceCollection>? containerOverrides, Action<IServiceProvider>? provideServiceProvider)
	{
		int exeVersion = global::Rhino.RhinoApp.ExeVersion;

		if (exeVersion != PluginVersion)
		{
			global::Rhino.RhinoApp.WriteLine($"Trying to load Eltador Rhino plugin for Rhino version {PluginVersion} with Rhino version {exeVersion} -> Ignored.");
			return;
		}

		global::Rhino.RhinoApp.WriteLine("Load Eltador.Rhino.Plugin ...");

		ServiceCollection serviceCollection = new();

		try
		{
			Log4NetLoggerFactory? log4NetLoggerFactory = null;
			// Only a factory created here gets the extra process registration in ConfigureLogging;
			// a supplied factory is used as given.
			if (loggerFactory is null)
			{
				log4NetLoggerFactory = CreateLoggerFactory();
				_loggerFactory = log4NetLoggerFactory;
			}
			else
			{
				_loggerFactory = loggerFactory;
			}

			_logger = _loggerFactory.CreateLogger<EltadorRhinoPlugin>();
			serviceCollection.RegisterInstance(_loggerFactory);
			serviceCollection.RegisterInstance(_logger);
			if (log4NetLoggerFactory is not null)
				ConfigureLogging(serviceCollection);
			EltadorPluginBase.LogSystemInformation(_logger);

			// One token instance is both registered in the container and handed to the shutdown
			// exception filter, so they share state.
			ShutdownToken shutdownToken = new();
			serviceCollection.RegisterInstance<IShutdownToken>(shutdownToken);
			EltadorPluginBase.BindToGlobalEvents(_logger,
				[new RhinoGlobalEventsFilter(),
				new GlobalShutdownExceptionEventFilter(shutdownToken)]);

			if (cadConsumer is not null)
				serviceCollection.AddSingleton(cadConsumer);
		}
		catch (Exception e)
		{
			// The shared logger may not exist yet, so failures go to a separate boot error log. If
			// even that fails, both exceptions go to the console and the host command line, and
			// then the original is rethrown.
			try
			{
				using var logger = new BootErrorsLogger(Constants.Rhino.BootErrorLogSuffix);
				logger.LogException(e, $"Error starting {Constants.Rhino.BrandName} plugin", LogLevel.Critical);
			}
			catch (Exception ex)
			{
				Console.WriteLine(e);
				Console.WriteLine(ex);
				global::Rhino.RhinoApp.WriteLine(ex.Message);
			}

			throw;
		}

		try
		{
			_logger.LogInformation($"{Constants.Rhino.BrandName} plugin starting...");

			var bootstrapper = new Bootstrapper();
			bootstrapper.RegisterTypes(serviceCollection);
			// Overrides run after the bootstrapper's registrations, so a replacement registered
			// here is the one a single resolve returns.
			containerOverrides?.Invoke(serviceCollection);

			_serviceProvider = serviceCollection.BuildServiceProvider();
			provideServiceProvider?.Invoke(_serviceProvider);
			bootstrapper.Load(_serviceProvider);
			// Language is applied only after Load, since it is read from a resolved setting
			// provider.
			var actualLanguage = _serviceProvider.Resolve<ILanguageSettingProvider>().GetPluginLanguage();
			LanguageManager.SetLanguage(actualLanguage);
			_documents = _serviceProvider.Resolve<IRhinoDocuments>();

			_logger.LogInformation($"{Constants.Rhino.BrandName} plugin started.");
			EltadorPluginBase.LogVersionInformation(_serviceProvider.Resolve<ICadEnvironment>(), _logger);

			// Blocks the constructor until the consumer's startup task completes; a failure lands
			// in the catch below and is rethrown.
			StartCadConsumer();
		}
		catch (Exception e)
		{
			string message = $"Error starting {Constants.Rhino.BrandName} plugin";
			_logger.LogException(e, message, LogLevel.Error);
			global::Rhino.RhinoApp.WriteLine(message);
			throw;
		}

		global::Rhino.RhinoApp.WriteLine("Eltador.Rhino.Plugin started.");
	}

	private Log4NetLoggerFactory CreateLoggerFactory()
	{
		return Log4NetLoggerFactory.CreateDefault(Constants.Rhino.LogsDirectoryNameAndFilePrefix);
	}

	private void ConfigureLogging(Microsoft.Extensions.DependencyInjection.IServiceCollection serviceCollection)
	{
		ProcessPluginRegistration.RegisterPlugin(nameof(EltadorRhinoPlugin), _logger);
		serviceCollection.RegisterInstance(_logger);
	}

	[Conditional("DEBUG")]
	private void AddDebugLogging()
	{
		//register event handlers for debug logging
		_serviceProvider.Resolve<RhinoEventLogger>();
	}

	private void StartCadConsumer()
	{
		// The consumer receives the ICad resolved from the same container as its host interface.
		var cad = _serviceProvider.Resolve<ICad>();
		var cadConsumer = _serviceProvider.Resolve<ICadConsumer>();
		cadConsumer.StartupAsync(cad).GetAwaiter().GetResult();
	}


	public override PlugInLoadTime LoadTime
	{
		get
		{
			// Loading at startup means the constructor, and so the consumer startup, runs when the
			// host starts rather than on first use.
			return PlugInLoadTime.AtStartup;
		}
	}

	protected override void CreateCommands()
	{
		// Under another host version the constructor built no services, so the plug-in adds nothing.
		if (_serviceProvider is null)
			return;

		RegisterCommand(_serviceProvider.Resolve<EltadorOpenGeneralSettingsCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorFeedbackCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorAboutCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorOpenUploadsManagerCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorOpenAssetLibraryBrowserCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorOpenMaterialLibraryCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorStartCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorEnableOrDisableCameraSyncCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorEnableOrDisableLiveUpdatesCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorOpenMaterialEditorCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorUserAreaCommand>());
		RegisterCommand(_serviceProvider.Resolve<EltadorDeletePreviewPicturesCommand>());

		// Platform and version checks make the command set differ: macOS gets the open-document
		// command, and Windows the live link start command.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			RegisterCommand(_serviceProvider.Resolve<EltadorOpenDocumentCommand>());

		if (global::Rhino.RhinoApp.ExeVersion >= 8 && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			RegisterCommand(_serviceProvider.Resolve<EnvisionLiveLinkStartCommand>());
	}

	protected override LoadReturnCode OnLoad(ref string errorMessage)
	{
		// The plugin instance itself is supplied as an override when resolving the toolbar
		// deployment; the load reports success unless Deploy throws. Under another host version the
		// load fails without a dialog, so the host ignores the plug-in.
		if (_serviceProvider is null)
			return LoadReturnCode.ErrorNoDialog;

		global::Rhino.Render.RenderContent.RegisterContent(this);
		_serviceProvider.Resolve<UserInterface.ToolbarDeployment>(DependencyOverride.Create<PlugIn>(this)).Deploy();
		return LoadReturnCode.Success;
	}

	protected override void OnShutdown()
	{
		base.OnShutdown();

		var cadConsumer = _serviceProvider.Resolve<ICadConsumer>();

		// A failed consumer shutdown is only logged, so the event queue is still completed and the
		// provider still disposed.
		try
		{
			cadConsumer.ShutdownAsync(ConsumerShutdownReason.HostShutdown).GetAwaiter().GetResult();
		}
		catch (Exception e)
		{
			_logger.LogException(e, $"Shutdown of remote CAD consumer failed", LogLevel.Error);
		}

		// Adding is closed before disposal, so no further events are queued while the container's
		// services are torn down.
		_serviceProvider.Resolve<ISynchronizedEventQueue>().CompleteAdding();
		_serviceProvider.Dispose();
	}

	protected override bool ShouldCallWriteDocument(FileWriteOptions options)
	{
		return true;
	}

	protected override void WriteDocument(global::Rhino.RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
	{
		_logger.LogDebug("WriteDocument: " + doc.Name);

		var rhinoDocument = _documents.ActiveDocument;
		// Only the active document's data is written; if the host saves another open document,
		// nothing is embedded for it.
		if (!Equals(rhinoDocument.Document, doc))
		{
			_logger.LogError("WriteDocument didn't find document.");
			return;
		}

		var serializer = new RhinoEmbeddedDataSerializer(rhinoDocument, RhinoEmbeddedData.Configurations, _logger);
		serializer.WriteToDocument(archive);
	}

	protected override void ReadDocument(global::Rhino.RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
	{
		_logger.LogDebug("ReadDocument: " + doc.Name);

		// Imported or inserted files are skipped, so their embedded data never replaces that of
		// the document being worked on.
		if (options.ImportMode || options.InsertMode)
			return;

		// The document must already be tracked as loading; otherwise the read is logged as an
		// error and the archive's data is ignored.
		if (!_documents.TryGetLoadingDocument(doc, out var rhinoDocument))
		{
			_logger.LogError("ReadDocument didn't find document.");
			return;
		}

		var serializer = new RhinoEmbeddedDataSerializer(rhinoDocument, RhinoEmbeddedData.Configurations, _logger);
		serializer.ReadFromDocument(archive);
	}
}
