/*
 * Runs the plug-in's registered commands and checks that each one reaches the renderer side,
 * prints the expected message or fails the way it should. The static constructor subscribes once
 * to the request events of PluginHost.Cad and queues a name for each request. A test drains that
 * queue, runs a command, polls with Until while pumping the host, and then compares the queue.
 * Capture redirects Console.Out so printed messages, message boxes included, can be asserted.
 * Tests that change the environment, the rendering state or its listeners restore them in finally
 * blocks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Eltador.Bootstrapping;
using Eltador.Cad.RenderingSync;
using Eltador.Rhino.Plugin.RenderingSync;
using Eltador.Rhino.Plugin.UserInterface.Commands;
using Rhino;
using Rhino.Commands;
using Xunit;
using Texts = Eltador.Localization.Commands;

namespace Eltador.Rhino.Plugin.Tests;

public class CommandsTests
{
	/// <summary>
	/// A concurrent queue is used because handlers may enqueue from another thread while the test
	/// thread polls and drains it.
	/// </summary>
	private static readonly ConcurrentQueue<string> Requests = new();

	/// <summary>
	/// Subscribing once for the whole class keeps handlers from piling up on the shared Cad, which
	/// would queue duplicate names on each run.
	/// </summary>
	static CommandsTests()
	{
		var cad = PluginHost.Cad;
		cad.AboutDialog.OpenAboutDialogRequested += (_, _) => Requests.Enqueue("About");
		cad.FeedbackDialog.OpenFeedbackDialogRequested += (_, _) => Requests.Enqueue("Feedback");
		cad.Settings.OpenGeneralSettingsDialogRequested += (_, _) => Requests.Enqueue("GeneralSettings");
		cad.UploadManagement.OpenUploadManagementDialogRequested += (_, _) => Requests.Enqueue("UploadManagement");
		cad.License.OpenUserAreaRequested += (_, _) => Requests.Enqueue("UserArea");
		cad.License.OpenEltadorStoreRequested += (_, _) => Requests.Enqueue("Store");
		cad.Materials.OpenMaterialLibraryRequested += (_, _) => Requests.Enqueue("MaterialLibrary");
		cad.Materials.OpenMaterialEditorRequested += (_, _) => Requests.Enqueue("MaterialEditor");
		cad.Assets.OpenAssetLibraryRequested += (_, _) => Requests.Enqueue("AssetLibrary");
		cad.RenderingSync.OpenDocumentPanelRequested += (_, _) => Requests.Enqueue("DocumentPanel");
	}

	[Fact]
	public void PluginRegistersItsCommandsForThisPlatform()
	{
		var expected = new List<string>
		{
			"EltadorOpenGeneralSettingsCommand", "EltadorFeedbackCommand", "EltadorAboutCommand", "EltadorOpenUploadsManagerCommand",
			"EltadorOpenAssetLibraryBrowserCommand", "EltadorOpenMaterialLibraryCommand", "EltadorStartCommand",
			"EltadorEnableOrDisableCameraSyncCommand", "EltadorEnableOrDisableLiveUpdatesCommand", "EltadorOpenMaterialEditorCommand",
			"EltadorUserAreaCommand", "EltadorDeletePreviewPicturesCommand",
		};
		// The document command is expected only on macOS and the live link command only on
		// Windows; on any other platform neither is expected.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			expected.Add("EltadorOpenDocumentCommand");
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			expected.Add("EnvisionLiveLinkStartCommand");

		// Both lists are sorted so that registration order does not matter, while any missing or
		// extra command still fails the test.
		Assert.Equal(expected.OrderBy(n => n), Command.Registered.Select(c => c.EnglishName).OrderBy(n => n));
	}

	[Theory]
	[InlineData("EltadorAboutCommand", "About")]
	[InlineData("EltadorFeedbackCommand", "Feedback")]
	[InlineData("EltadorOpenGeneralSettingsCommand", "GeneralSettings")]
	[InlineData("EltadorOpenUploadsManagerCommand", "UploadManagement")]
	[InlineData("EltadorUserAreaCommand", "UserArea")]
	[InlineData("EltadorOpenMaterialLibraryCommand", "MaterialLibrary")]
	[InlineData("EltadorOpenMaterialEditorCommand", "MaterialEditor")]
	[InlineData("EltadorOpenAssetLibraryBrowserCommand", "AssetLibrary")]
	public void CommandAsksTheRendererToOpenItsDialog(string command, string request)
	{
		PluginHost.Open("units Meters\n");
		// Requests left over from earlier tests are cleared so that only this command's request is
		// counted.
		while (Requests.TryDequeue(out _)) { }

		Assert.Equal(Result.Success, PluginHost.Run(command));

		Until(() => !Requests.IsEmpty);
		// Pumping once more after the first request arrives gives any duplicate request time to
		// appear, so the exact comparison below can catch it.
		PluginHost.Pump();
		Assert.Equal(new[] { request }, Requests.ToArray());
	}

	/// <summary>
	/// The panel is requested only when the renderer is running and a document is open; in the
	/// other two cases the command instead prints the message that both are needed.
	/// </summary>
	[Theory]
	[InlineData(false, true, false)]
	[InlineData(true, false, false)]
	[InlineData(true, true, true)]
	public void OpenDocumentCommandNeedsARunningRendererAndAnActiveDocument(bool rendererRunning, bool documentOpen, bool panelRequested)
	{
		PluginHost.Open("units Meters\n");
		if (!documentOpen)
			RhinoDoc.ActiveDoc?.Close();
		PluginHost.Pump();
		var stateProvider = PluginHost.Services.Resolve<CurrentRenderingStateProvider>();
		var originalState = stateProvider.CurrentState;
		while (Requests.TryDequeue(out _)) { }
		try
		{
			if (rendererRunning)
				stateProvider.CurrentState = originalState with { ExportTarget = ExportTarget.Envision };

			var output = Capture(text =>
			{
				Assert.Equal(Result.Success, PluginHost.Services.Resolve<EltadorOpenDocumentCommand>().Run(RhinoDoc.ActiveDoc));
				// The wait ends on whichever outcome comes first: a queued request or the printed
				// message.
				Until(() => !Requests.IsEmpty || text().Contains(Texts.ActiveDocument_RequireOpenDocumentAndRenderer));
				PluginHost.Pump();
			});

			Assert.Equal(panelRequested ? new[] { "DocumentPanel" } : new string[0], Requests.ToArray());
			Assert.Equal(!panelRequested, output.Contains(Texts.ActiveDocument_RequireOpenDocumentAndRenderer));
		}
		finally
		{
			stateProvider.CurrentState = originalState;
		}
	}

	[Fact]
	public void DeletePreviewPicturesDeletesTheCacheSubfoldersAndKeepsItsFiles()
	{
		var previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		var dataHome = Path.Combine(Path.GetTempPath(), "eltador-tests", Guid.NewGuid().ToString("N"));
		// A preview cache is built under a private data home, holding nested folders with a file
		// deep inside and one file at the top, so the test can tell folder removal from file
		// removal.
		var cache = Path.Combine(dataHome, "McNeel", "Rhinoceros", "8.0", "Preview$Cache$");
		Directory.CreateDirectory(Path.Combine(cache, "a", "b"));
		Directory.CreateDirectory(Path.Combine(cache, "c"));
		File.WriteAllText(Path.Combine(cache, "a", "b", "preview.png"), "");
		File.WriteAllText(Path.Combine(cache, "keep.txt"), "");
		PluginHost.Open("units Meters\n");
		try
		{
			// Local application data under Mono follows XDG_DATA_HOME.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);

			Assert.Equal(Result.Success, PluginHost.Run("EltadorDeletePreviewPicturesCommand"));

			// The command returns before the deletion is done, so the test polls until the
			// subfolders are gone.
			Until(() => Directory.GetDirectories(cache).Length == 0);
			Assert.Empty(Directory.GetDirectories(cache));
			Assert.True(File.Exists(Path.Combine(cache, "keep.txt")));
		}
		finally
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
		}
	}

	[Fact]
	public void CommandErrorIsShownInAMessageBoxAndFailsTheCommand()
	{
		PluginHost.Open("units Meters\n");
		var stateProvider = PluginHost.Services.Resolve<CurrentRenderingStateProvider>();
		var originalState = stateProvider.CurrentState;
		EventHandler<RenderingStateChangedEventArgs> failingListener = (_, _) => throw new InvalidOperationException("state listener failed");
		stateProvider.CurrentStateChanged += failingListener;
		try
		{
			Result result = Result.Success;
			var output = Capture(_ => result = PluginHost.Run("EltadorEnableOrDisableCameraSyncCommand"));

			Assert.Equal(Result.Failure, result);
			Assert.Contains($"[{Texts.Shared_GenericError_Title}] (Error) state listener failed", output);
		}
		finally
		{
			stateProvider.CurrentStateChanged -= failingListener;
			stateProvider.CurrentState = originalState;
		}
	}

	[Fact]
	public void AnAsyncCommandsErrorIsShownInAMessageBox()
	{
		var previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		PluginHost.Open("units Meters\n");
		try
		{
			// No preview cache folder: listing it fails inside the command's task.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "eltador-tests", Guid.NewGuid().ToString("N")));

			var output = Capture(text =>
			{
				Assert.Equal(Result.Success, PluginHost.Run("EltadorDeletePreviewPicturesCommand"));
				Until(() => text().Contains(Texts.Shared_GenericError_Title));
			});

			Assert.Contains($"[{Texts.Shared_GenericError_Title}] (Error)", output);
		}
		finally
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
		}
	}

	/// <summary>
	/// Until gives up silently after 5 seconds; the assertion that follows reports the failure.
	/// </summary>
	private static void Until(Func<bool> condition)
	{
		var limit = Stopwatch.StartNew();
		while (!condition() && limit.ElapsedMilliseconds < 5000)
			PluginHost.Pump(20);
	}

	/// <summary>Runs the action while collecting what is written to the console; the action can read the text so far.</summary>
	private static string Capture(Action<Func<string>> action)
	{
		var original = Console.Out;
		var text = new StringWriter();
		// Output may be written from other threads, so writes go through a synchronized wrapper
		// around the StringWriter.
		var writer = TextWriter.Synchronized(text);
		Console.SetOut(writer);
		try
		{
			// Reads lock the writer so that a snapshot is not taken halfway through a write from
			// another thread.
			action(() => { lock (writer) return text.ToString(); });
		}
		finally
		{
			Console.SetOut(original);
		}
		// The text is read after Console.Out is restored, so nothing more can be written into it.
		return text.ToString();
	}
}
