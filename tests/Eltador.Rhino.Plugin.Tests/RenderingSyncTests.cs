/*
 * Runs the live link from the renderer's side: each test opens the House document and starts
 * export into a RecordingViewport. It then edits the document, toggles commands or calls session
 * methods, and asserts on the calls the viewport received and their order. Deliver is the sync
 * point between an edit and its assertions. It pumps the UI loop, then waits on a no-op
 * export-target change so everything already sent has arrived. Since the plug-in is shared across
 * tests, Dispose stops every session, and tests that toggle camera sync or live updates toggle
 * them back.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Eltador.Cad;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.UserInterface.Commands;
using GlmSharp;
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.Commands;
using Xunit;

namespace Eltador.Rhino.Plugin.Tests;

/// <summary>
/// The renderer's side of the live link: a recording viewport of the test's own is handed to the plug-in's
/// ExportAndStartLiveSyncAsync, as the renderer does. Each test stops live sync at its end.
/// </summary>
public sealed class RenderingSyncTests : IDisposable
{
	// Meters. Two meshes with different materials (a PBR render material and a plain one), a block with one instance, a
	// light, a clipping plane on the Perspective viewport, a manual sun and a named view.
	private const string House = """
		units Meters
		sun enabled=true manual=true azimuth=120 altitude=40 north=90
		rendermaterial "Oak" id=oak type=pbr
		  field pbr-base-color color=181,137,94
		material "Oak" id=oakmat render=oak
		material "Red paint" id=red diffuse=200,30,30
		mesh "Floor" material=oakmat
		  v 0,0,0 10,0,0 10,8,0 0,8,0
		  f 0,1,2,3
		mesh "Wall" material=red
		  v 0,0,0 10,0,0 10,0,3 0,0,3
		  f 0,1,2,3
		block "Chair"
		  mesh "Seat" material=red
		    v 0,0,0.5 0.5,0,0.5 0.5,0.5,0.5 0,0.5,0.5
		    f 0,1,2,3
		instance "Chair" name="Chair 1" move=3,2,0
		light "Lamp" style=point location=5,4,2.8 intensity=0.6
		clippingplane "Cut" origin=0,0,2 normal=0,0,1 enabled=true views=Perspective
		view "Perspective" location=20,-10,5 target=5,4,1 up=0,0,1 lens=35
		namedview "Street" viewport=Perspective location=5,-20,1.7 target=5,4,1.7 lens=28
		""";

	/// <summary>
	/// xUnit builds a new instance for each test, so each test records into its own viewport.
	/// </summary>
	private readonly RecordingViewport _viewport = new();

	/// <summary>
	/// Runs after every test, whether it passed or failed, so no session stays attached to a
	/// viewport of an earlier test.
	/// </summary>
	public void Dispose() => PluginHost.Wait(PluginHost.Cad.RenderingSync.StopAllLiveSyncAsync());

	/// <summary>
	/// Opening comes first because export takes the active document. The returned session is what
	/// Deliver and the session calls use.
	/// </summary>
	private ICadRenderingSession Start(ExportTarget target = ExportTarget.Envision, string document = House)
	{
		PluginHost.Open(document);
		return PluginHost.Wait(PluginHost.Cad.RenderingSync.ExportAndStartLiveSyncAsync(_viewport, target, CancellationToken.None));
	}

	/// <summary>
	/// Plays the UI loop so that queued document changes are flushed, then waits until what the plug-in sent so far has
	/// reached the viewport (setting the same export target again changes nothing and waits for the viewport's queue).
	/// </summary>
	private static void Deliver(ICadRenderingSession session, ExportTarget target = ExportTarget.Envision)
	{
		PluginHost.Pump();
		PluginHost.Wait(session.SetExportTargetAsync(target));
	}

	/// <summary>
	/// Matches the object's attribute name. Single throws if the name is missing or used twice.
	/// </summary>
	private static void Delete(string name) =>
		RhinoDoc.ActiveDoc.Objects.Delete(RhinoDoc.ActiveDoc.Objects.Single(o => o.Attributes.Name == name));

	[Fact]
	public void StartCommandExportsTheActiveDocumentToTheRenderer()
	{
		PluginHost.Open(House);
		var started = new TaskCompletionSource<Task<ICadRenderingSession>>();
		// Plays the renderer's part: when the command asks for the renderer, export starts on the
		// test's viewport. TrySetResult lets only the first request set the result, and hands the
		// export task out through the completion source.
		EventHandler<AsyncEventArgs> onStart = (_, _) => started.TrySetResult(
			PluginHost.Cad.RenderingSync.ExportAndStartLiveSyncAsync(_viewport, ExportTarget.Envision, CancellationToken.None));
		PluginHost.Cad.RenderingSync.StartRendererRequested += onStart;
		try
		{
			PluginHost.Run("EltadorStartCommand");
			// Unwrap waits for the export itself, not just for the request event.
			PluginHost.Wait(started.Task.Unwrap());
		}
		finally
		{
			PluginHost.Cad.RenderingSync.StartRendererRequested -= onStart;
		}

		var progress = _viewport.All<ProgressInfo>("progress");
		// Comparing with the sorted sequence checks that progress never goes backwards.
		Assert.Equal(progress.Select(p => p.ProgressPercent).OrderBy(p => p), progress.Select(p => p.ProgressPercent));
		Assert.Equal((0, 100), (progress.First().ProgressPercent, progress.Last().ProgressPercent));
		Assert.Equal(Localization.Commands.Start_Progress_Complete_Name, progress.Last().Description);
		Assert.Equal("finish", _viewport.Calls.Last().Name);

		var (context, content) = _viewport.Last<(ViewportContext, ViewContent)>("context");
		Assert.Equal("test", context.Document.Name);
		var world = content.World;
		// Floor, wall and the chair's seat; the seat sits where the block instance puts it (Rhino (3, 2, 0.5) is (3, 0.5, -2)
		// in the renderer's Y-up frame).
		Assert.Equal(3, Geometries(world).Count);
		// The block's seat corner (0, 0, 0.5) moved by (3, 2, 0) lands at (3, 2, 0.5) in the host.
		// The mapping (x, y, z) to (x, z, -y) gives (3, 0.5, -2).
		Assert.Contains(Geometries(world), g => Near(g.Transformation * new dvec4(0, 0, 0.5, 1), new dvec3(3, 0.5, -2)));
		var materials = world.World.Materials.Materials.Values.ToList();
		// The chair's seat reuses "Red paint", so two meshes' materials plus the block's give two
		// distinct materials.
		Assert.Equal(2, materials.Count);
		// The oak base colour is 181. The expected range 0.4 to 0.5 sits below 181/255 ≈ 0.71, so
		// the value is not only divided by 255.
		Assert.Contains(materials, m => m.Name.EndsWith("Oak") && m is DefaultMaterial { Albedo: ColorAlbedoSettings { Color.x: > 0.4 and < 0.5 } });
		Assert.Contains(materials, m => m.Name.EndsWith("Red paint") && m is DefaultMaterial { Albedo: ColorAlbedoSettings { Color.x: > 0.5, Color.y: < 0.05 } });
		Assert.Equal(new[] { "Lamp" }, Lights(world));
		var camera = Assert.IsType<PerspectiveCamera>(content.Camera);
		// The Perspective location (20, -10, 5) maps to (20, 5, 10) under the same axis change as
		// the seat.
		Assert.True(Near(camera.Position, new dvec3(20, 5, 10)));
		// The document's sun is manual, so it is exported as an explicit position rather than one
		// derived from date and place.
		Assert.IsType<ExplicitSunPosition>(content.SunPosition);
	}

	[Fact]
	public void StoppedSessionSendsNothingAndAStartAfterItExportsAgain()
	{
		Start();
		PluginHost.Wait(PluginHost.Cad.RenderingSync.StopAllLiveSyncAsync());
		// Calls recorded up to the stop. Nothing may be added after this count.
		int stoppedAt = _viewport.Calls.Count;

		Delete("Wall");
		var second = new RecordingViewport();
		var restarted = PluginHost.Wait(PluginHost.Cad.RenderingSync.ExportAndStartLiveSyncAsync(second, ExportTarget.Envision, CancellationToken.None));
		// The Wall was deleted before the restart, so the second export has only Floor and seat.
		// Deleting Floor afterwards leaves one geometry.
		Delete("Floor");
		Deliver(restarted);

		// The first viewport's count is unchanged, so the stopped session sent nothing after the
		// stop.
		Assert.Equal(stoppedAt, _viewport.Calls.Count);
		Assert.Equal(2, Geometries(second.Last<(ViewportContext, ViewContent)>("context").Item2.World).Count);
		Assert.Single(Geometries(second.Last<IFlatWorldHandle>("world")));
	}

	[Fact]
	public void ASecondStartStopsTheFirstSession()
	{
		Start();
		var second = new RecordingViewport();
		var restarted = PluginHost.Wait(PluginHost.Cad.RenderingSync.ExportAndStartLiveSyncAsync(second, ExportTarget.Envision, CancellationToken.None));
		// Starting on another viewport ends the first session. From here the first viewport must
		// receive no more calls.
		int restartedAt = _viewport.Calls.Count;

		Delete("Floor");
		Deliver(restarted);

		Assert.Equal(restartedAt, _viewport.Calls.Count);
		// Wall and seat remain after the Floor is deleted, and only the second viewport sees the
		// update.
		Assert.Equal(2, Geometries(second.Last<IFlatWorldHandle>("world")).Count);
	}

	[Theory]
	[InlineData("EltadorStartCommand", ExportTarget.LiveLink)]
	[InlineData("EnvisionLiveLinkStartCommand", ExportTarget.Envision)]
	public void StartCommandRefusesWhileTheOtherExportTargetRuns(string command, ExportTarget runningTarget)
	{
		Start(runningTarget);
		// Each command refuses with its own title and help text, because the other export target
		// is already running.
		var (helpText, title) = command == "EltadorStartCommand"
			? (Localization.Commands.Eltador_EnvisionLiveLinkRunning_Disabled_HelpText, Localization.Commands.Shared_EltadorNotStarted_Title)
			: (Localization.Commands.EnvisionLiveLink_EltadorRunning_Disabled_HelpText, Localization.Commands.EnvisionLiveLink_Start_Error_Title);
		int requests = 0;
		EventHandler<AsyncEventArgs> onRequest = (_, _) => Interlocked.Increment(ref requests);
		PluginHost.Cad.RenderingSync.StartRendererRequested += onRequest;
		PluginHost.Cad.RenderingSync.StartEnvisionLiveLinkRequested += onRequest;
		var text = new StringWriter();
		// The command may write from another thread. The synchronized writer and the lock in
		// Output keep reads from mixing with writes in progress.
		var output = TextWriter.Synchronized(text);
		string Output()
		{
			lock (output)
				return text.ToString();
		}
		var console = Console.Out;
		// The refusal message is only visible as console output, so Console.Out is swapped for the
		// duration of the run and restored in finally.
		Console.SetOut(output);
		try
		{
			// The live-link command is registered on Windows only, so it is built from the plug-in's services here.
			var startCommand = Command.Registered.SingleOrDefault(c => c.EnglishName == command)
				?? ActivatorUtilities.CreateInstance<EnvisionLiveLinkStartCommand>(PluginHost.Services);
			startCommand.Run(RhinoDoc.ActiveDoc);
			// The message is awaited rather than asserted at once, since the command may print it
			// after Run returns.
			WaitUntil(() => Output().Contains($"[{title}] {helpText}"));
		}
		finally
		{
			Console.SetOut(console);
			PluginHost.Cad.RenderingSync.StartRendererRequested -= onRequest;
			PluginHost.Cad.RenderingSync.StartEnvisionLiveLinkRequested -= onRequest;
		}

		Assert.Contains($"[{title}] {helpText}", Output());
		// The help text appears twice in the output, once in the titled line awaited above.
		Assert.Equal(2, Regex.Matches(Output(), Regex.Escape(helpText)).Count);
		// Neither start request event fired, so the refusal happened before any export was asked
		// for.
		Assert.Equal(0, requests);
	}

	[Fact]
	public void EnvisionLiveLinkStartCommandIsRegisteredOnWindowsOnly()
	{
		// The command must be registered exactly when the tests run on Windows.
		Assert.Equal(RuntimeInformation.IsOSPlatform(OSPlatform.Windows),
			Command.Registered.Any(c => c.EnglishName == "EnvisionLiveLinkStartCommand"));
	}

	[Fact]
	public void ExportViewportExportsTheDocumentAgainAndKeepsItLive()
	{
		var session = Start();
		// Contexts before the re-export. A re-export must add exactly one.
		int before = _viewport.All<(ViewportContext, ViewContent)>("context").Count;

		PluginHost.Wait(session.ExportViewportAsync());
		Delete("Wall");
		Deliver(session);

		// The re-export sent a new context, and the session stayed live, since the later deletion
		// still arrived as a world.
		Assert.Equal(before + 1, _viewport.All<(ViewportContext, ViewContent)>("context").Count);
		Assert.Equal(2, Geometries(_viewport.Last<IFlatWorldHandle>("world")).Count);
	}

	[Theory]
	[InlineData(true, 5, 1.7, 20)]
	[InlineData(false, 20, 5, 10)]
	public void ExportViewShowsTheNamedViewOnlyUnderCameraSync(bool cameraSync, double x, double y, double z)
	{
		var session = Start();
		// The named view is fetched through the renderer's view calls, not from the host's named
		// view table.
		var view = PluginHost.Wait(PluginHost.Cad.Views.GetAllViewsAsync(PluginHost.Cad.Documents.ActiveDocument)).Single(v => v.Name == "Street");
		if (cameraSync)
			PluginHost.Run("EltadorEnableOrDisableCameraSyncCommand");
		try
		{
			PluginHost.Wait(session.ExportViewAsync(view));
		}
		finally
		{
			if (cameraSync)
				PluginHost.Run("EltadorEnableOrDisableCameraSyncCommand");
		}

		var (context, content) = _viewport.Last<(ViewportContext, ViewContent)>("context");
		Assert.Equal("test", context.Document.Name);
		// Under camera sync the camera is the named view's (5, -20, 1.7), mapped to (5, 1.7, 20).
		// Without it, the camera stays at the viewport's (20, 5, 10).
		Assert.True(Near(content.Camera.Position, new dvec3(x, y, z)), $"camera at {content.Camera.Position}");
	}

	[Fact]
	public void ExportDocumentExportsAnotherOpenDocument()
	{
		var session = Start();
		var house = RhinoDoc.ActiveDoc;
		var path = Path.Combine(Path.GetTempPath(), "eltador-tests", Guid.NewGuid().ToString("N"), "other.txt");
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, "mesh \"Box\"\n  v 0,0,0 1,0,0 1,1,0\n  f 0,1,2\n");
		// Opening the second file makes it the active document, so ActiveDocument below refers to
		// "other".
		var other = RhinoDoc.Open(path, out _);
		try
		{
			PluginHost.Pump();
			PluginHost.Wait(session.ExportDocumentAsync(PluginHost.Cad.Documents.ActiveDocument));
		}
		finally
		{
			// Both documents are closed here, so a later test's Open does not find them still
			// open.
			other.Close();
			house.Close();
			PluginHost.Pump();
		}

		var (context, content) = _viewport.Last<(ViewportContext, ViewContent)>("context");
		Assert.Equal("other", context.Document.Name);
		Assert.Single(Geometries(content.World));
	}

	[Fact]
	public void OverwriteMaterialReplacesItInTheRenderedWorldOnly()
	{
		// The Eltador render material is named by type name here, not by its id.
		const string brick = """
			rendermaterial "Brick" id=brick type=EltadorRenderMaterial
			material "Brick" id=brickmat render=brick
			mesh "Wall" material=brickmat
			  v 0,0,0 1,0,0 1,1,0 0,1,0
			  f 0,1,2,3
			""";
		var session = Start(document: brick);
		var material = PluginHost.Wait(PluginHost.Cad.Materials.GetAllMaterialsAsync(PluginHost.Cad.Documents.ActiveDocument)).Single();
		var red = new DefaultMaterial { Name = "Override", Albedo = new ColorAlbedoSettings { Color = new dvec3(1, 0, 0) } };

		// The override goes only into the rendered world. The document's material keeps its name,
		// as checked next.
		PluginHost.Wait(session.OverwriteMaterialAsync(material, red));

		var world = _viewport.Last<IFlatWorldHandle>("world");
		// The world's only material is the very object passed in, not a copy or a conversion.
		Assert.Same(red, Assert.Single(world.World.Materials.Materials.Values));
		Assert.Equal("Brick", material.Name);

		PluginHost.Open(brick);
		// Reopening builds a new document that no session renders, so overriding its material
		// throws DocumentNotRenderedException.
		var notRendered = PluginHost.Wait(PluginHost.Cad.Materials.GetAllMaterialsAsync(PluginHost.Cad.Documents.ActiveDocument)).Single();
		Assert.Throws<DocumentNotRenderedException>(() => PluginHost.Wait(session.OverwriteMaterialAsync(notRendered, red)));
	}

	[Fact]
	public void DocumentEditsReachTheRendererAsNewWorlds()
	{
		var session = Start();
		var path = Path.Combine(Path.GetTempPath(), "eltador-tests", Guid.NewGuid().ToString("N"), "shed.txt");
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, "mesh \"Shed\"\n  v 0,0,0 1,0,0 1,1,0\n  f 0,1,2\nlight \"Spot\" style=point location=1,1,1\n");

		// Importing adds the Shed mesh and the Spot light to the rendered document.
		RhinoDoc.ActiveDoc.Import(path);
		Deliver(session);
		var imported = _viewport.Last<IFlatWorldHandle>("world");
		Delete("Lamp");
		Delete("Floor");
		Deliver(session);
		var deleted = _viewport.Last<IFlatWorldHandle>("world");

		// Floor, Wall, seat and Shed make four geometries. Deleting Floor leaves three.
		Assert.Equal(4, Geometries(imported).Count);
		Assert.Equal(new[] { "Lamp", "Spot" }, Lights(imported));
		Assert.Equal(3, Geometries(deleted).Count);
		Assert.Equal(new[] { "Spot" }, Lights(deleted));
		// Floor was the only user of Oak, so the oak material leaves the world with it.
		Assert.DoesNotContain(deleted.World.Materials.Materials.Values, m => m.Name.EndsWith("Oak"));
	}

	[Fact]
	public void MaterialAndSunEditsReachTheRenderer()
	{
		var session = Start();
		var oak = RhinoDoc.ActiveDoc.RenderMaterials.Single(m => m.Name == "Oak");
		// Only the render material's base-colour field changes. The next world must carry the oak
		// as white.
		oak.Fields.Set("pbr-base-color", System.Drawing.Color.White);
		RhinoDoc.ActiveDoc.Lights.Sun.Altitude = 10;
		Deliver(session);

		var materials = _viewport.Last<IFlatWorldHandle>("world").World.Materials.Materials.Values;
		Assert.Contains(materials, m => m.Name.EndsWith("Oak") && m is DefaultMaterial { Albedo: ColorAlbedoSettings { Color.x: > 0.99 } });
		// The altitude of 10 degrees arrives in radians, about 0.1745, compared to six decimal
		// places.
		Assert.Equal(10 * Math.PI / 180, _viewport.Last<ExplicitSunPosition>("sun").Altitude, 6);
	}

	[Fact]
	public void CameraFollowsTheViewportOnlyWhileCameraSyncIsOn()
	{
		var session = Start();
		var doc = RhinoDoc.ActiveDoc;
		int street = doc.NamedViews.FindByName("Street");

		PluginHost.Run("EltadorEnableOrDisableCameraSyncCommand");
		// Restoring the named view moves the active viewport, which is what camera sync follows.
		doc.NamedViews.Restore(street, doc.Views.ActiveView.ActiveViewport);
		Deliver(session);
		var syncedCalls = _viewport.Calls.Select(c => c.Name).ToList();
		var synced = _viewport.Last<Camera>("camera");
		PluginHost.Run("EltadorEnableOrDisableCameraSyncCommand");
		int offAt = _viewport.Calls.Count;
		doc.NamedViews.Restore(street, doc.Views.ActiveView.ActiveViewport);
		Deliver(session);

		// The initial export reports sync off. Each of the two toggles then reports its new state.
		Assert.True(_viewport.All<bool>("camera sync").SequenceEqual(new[] { false, true, false }));
		// While sync is on, exactly two camera calls are sent.
		Assert.Equal(2, syncedCalls.Count(n => n == "camera"));
		// The Street location (5, -20, 1.7) maps to (5, 1.7, 20).
		Assert.True(Near(synced.Position, new dvec3(5, 1.7, 20)));
		// After sync is turned off, restoring the view again sends no camera.
		Assert.DoesNotContain(_viewport.Calls.Skip(offAt), c => c.Name == "camera");
	}

	[Fact]
	public void LiveUpdatesToggleHoldsBackSectionPlanesAndSendsThemWhenSwitchedOn()
	{
		var session = Start();
		PluginHost.Run("EltadorEnableOrDisableLiveUpdatesCommand");
		// The clipping plane is deleted while live updates are off, so its change is held back.
		Delete("Cut");
		Deliver(session);
		int heldAt = _viewport.Calls.Count;
		PluginHost.Run("EltadorEnableOrDisableLiveUpdatesCommand");
		Deliver(session);

		Assert.True(_viewport.All<bool>("live updates").SequenceEqual(new[] { true, false, true }));
		// The held change is sent once when updates come back on, and carries no planes because
		// Cut is gone.
		Assert.Empty(Assert.Single(_viewport.All<GlobalSectionPlanes>("section planes")).SectionPlanes);
		Assert.DoesNotContain(_viewport.Calls.Take(heldAt), c => c.Name == "section planes");
	}

	[Theory]
	[InlineData(LiveUpdatesRestriction.None, false, true)]
	[InlineData(LiveUpdatesRestriction.Disabled, false, false)]
	[InlineData(LiveUpdatesRestriction.Enabled, true, true)]
	public void LiveUpdatesRestrictionDecidesWhetherSectionPlanesAreSent(LiveUpdatesRestriction restriction, bool switchedOff, bool sent)
	{
		var session = Start();
		// The restriction is set before any toggle, so it governs how the later toggle and the
		// deletion are treated.
		PluginHost.Wait(session.SetLiveUpdatesRestrictionAsync(restriction));
		if (switchedOff)
			PluginHost.Run("EltadorEnableOrDisableLiveUpdatesCommand");
		try
		{
			Delete("Cut");
			Deliver(session);
		}
		finally
		{
			if (switchedOff)
				PluginHost.Run("EltadorEnableOrDisableLiveUpdatesCommand");
		}

		// Per the data: no restriction sends the change. Disabled never sends it. Enabled sends it
		// even with the toggle switched off.
		Assert.Equal(sent, _viewport.Calls.Any(c => c.Name == "section planes"));
	}

	private static List<FlatWorldContent> Geometries(IFlatWorldHandle world) =>
		world.Contents.Where(c => c.Content is ExportedGeometry).ToList();

	/// <summary>
	/// Sorted by name, so comparisons do not depend on export order.
	/// </summary>
	private static string[] Lights(IFlatWorldHandle world) =>
		world.Contents.Select(c => c.Content).OfType<ExportedLight>().Select(l => l.Name).OrderBy(n => n).ToArray();

	private static bool Near(dvec4 point, dvec3 expected) => Near(point.xyz, expected);

	/// <summary>
	/// Distance under 1e-6 counts as equal, allowing for floating-point error in the axis
	/// conversion.
	/// </summary>
	private static bool Near(dvec3 point, dvec3 expected) => (point + -expected).Length < 1e-6;

	/// <summary>Plays the UI loop until the condition holds (at most ten seconds).</summary>
	private static void WaitUntil(Func<bool> condition)
	{
		var limit = Stopwatch.StartNew();
		while (!condition() && limit.ElapsedMilliseconds < 10000)
			PluginHost.Pump(20);
	}

	/// <summary>The renderer's viewport: records every call with its argument, in the order received.</summary>
	private sealed class RecordingViewport : ILiveViewport
	{
		/// <summary>
		/// Viewport methods may be called from another thread, so every access to the list is under
		/// a lock on it.
		/// </summary>
		private readonly List<(string Name, object? Value)> _calls = new();

		/// <summary>
		/// Returns a copy, so callers can enumerate while new calls keep arriving.
		/// </summary>
		public List<(string Name, object? Value)> Calls
		{
			get
			{
				lock (_calls)
					return _calls.ToList();
			}
		}

		/// <summary>
		/// Throws if no call with that name was recorded.
		/// </summary>
		public T Last<T>(string name) => All<T>(name).Last();

		/// <summary>
		/// The recorded argument is cast to the caller's type. A wrong type parameter throws
		/// InvalidCastException.
		/// </summary>
		public List<T> All<T>(string name) => Calls.Where(c => c.Name == name).Select(c => (T)c.Value!).ToList();

		private void Add(string name, object? value = null)
		{
			lock (_calls)
				_calls.Add((name, value));
		}

		public void StartExport() => Add("start");
		public void ReportProgress(ProgressInfo progress) => Add("progress", progress);
		public void FinishExport() => Add("finish");
		public void InitializeContext(ViewportContext viewportContext, ViewContent viewContent, bool isNewWorld) => Add("context", (viewportContext, viewContent));
		public void SetWorld(IFlatWorldHandle world) => Add("world", world);
		public void SetCamera(Camera camera) => Add("camera", camera);
		public void SetCameraSyncState(bool isCameraSyncEnabled) => Add("camera sync", isCameraSyncEnabled);
		public void SetAreLiveUpdatesRequested(bool areLiveUpdatesRequested) => Add("live updates", areLiveUpdatesRequested);
		public void SetGlobalSectionPlanes(GlobalSectionPlanes globalSectionPlanes) => Add("section planes", globalSectionPlanes);
		public void SetSunPosition(SunPosition sunPosition) => Add("sun", sunPosition);
	}
}
