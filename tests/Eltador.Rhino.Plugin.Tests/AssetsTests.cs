/*
 * Tests the plug-in's asset placement strategies and the batch asset operations of a live
 * rendering session against a document opened from the small text model in Document. Placement
 * tests answer the strategy's point prompt through a replaced RhinoApp.ReadInputLine, and session
 * tests start live sync into WorldViewport to get the exported world and its content ids. Every
 * check reads block instances back from the document and compares their rounded translations.
 * Place and WithSession put back the input reader and stop live sync in finally blocks, so a
 * failing assertion does not carry that state into the next test.
 */
using Eltador.Cad.Assets;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Eltador.Rhino.Plugin.Tests;

public class AssetsTests
{
	/// <summary>
	/// The same id is written as the Eltador.Asset.Id geometry user string on the block's mesh in
	/// Document; the reuse test depends on the two matching.
	/// </summary>
	private const string CrateId = "3f2a7c1e-9b4d-4e8a-a6c2-1d5e8f0b7a93";

	/// <summary>A metre model with a block that holds one asset mesh (the crate), placed twice, and two floors.</summary>
	private const string Document = """
		units Meters
		mesh "Ground"
		  v -10,-10,0 10,-10,0 10,10,0 -10,10,0
		  f 0,1,2,3
		mesh "Table"
		  v 0,0,1 2,0,1 2,2,1 0,2,1
		  f 0,1,2,3
		block "Crate"
		  mesh "Crate mesh"
		    v 0,0,0 1,0,0 1,1,0
		    f 0,1,2
		    geometry-user Eltador.Asset.Id=3f2a7c1e-9b4d-4e8a-a6c2-1d5e8f0b7a93
		instance "Crate" move=1,0,0
		instance "Crate" move=5,0,0
		""";

	/// <summary>Millimetres, Y up: one triangle whose corner (0, 1000, 0) is 1 m up.</summary>
	private static readonly PlaceableAsset Lamp = new()
	{
		Id = Guid.NewGuid(),
		Name = "Lamp",
		AssetSource = AssetSourceType.Local,
		Points = [new vec3(0, 0, 0), new vec3(500, 0, 0), new vec3(0, 1000, 0)],
		TriangleIndices = [0, 1, 2],
	};

	/// <summary>
	/// Crate has no geometry of its own; the reuse test expects its placement to add an instance of
	/// the document's existing "Crate" block.
	/// </summary>
	private static readonly PlaceableAsset Crate = new() { Id = new Guid(CrateId), Name = "Crate", Points = [], TriangleIndices = [] };

	[Fact]
	public void BaseplanePlacementAddsAnInstanceOfTheAssetAtTheTypedPointAndRaisesAssetPlaced()
	{
		var doc = PluginHost.Open(Document);
		var strategy = Strategy("Baseplane");
		var placed = new List<AssetPlacedEventArgs>();
		// Strategies come from the shared PluginHost and outlive the test, so the handler is
		// removed in finally to keep later tests from adding to this list.
		strategy.AssetPlaced += OnPlaced;
		try
		{
			var result = Place(strategy, Lamp, "2,3,0.5");

			Assert.False(result.HasFailed || result.IsCanceled);
			var instance = Assert.Single(InstancesOf(doc, "Lamp"));
			Assert.Equal(new Point3d(2, 3, 0.5), Translation(instance));
			// The asset's Y axis becomes Rhino's Z axis, and its millimetres the model's metres.
			var mesh = (MeshObject)instance.InstanceDefinition.GetObjects().Single();
			// The tolerance absorbs float rounding: Lamp's corner (0, 1000, 0) mm should become X
			// 0 and Z 1000 × 0.001 = 1 m.
			Assert.Contains(mesh.MeshGeometry.Vertices.Cast<Point3f>(), v => Math.Abs(v.Z - 1) < 1e-6 && Math.Abs(v.X) < 1e-6);
			var args = Assert.Single(placed);
			// Comparing tuples checks the id, the source and that the event names the very
			// strategy that placed the asset, all in one assertion.
			Assert.Equal((Lamp.Id, AssetSourceType.Local, strategy), (args.AssetId, args.AssetSource, args.Strategy));
		}
		finally
		{
			strategy.AssetPlaced -= OnPlaced;
		}

		void OnPlaced(object? sender, AssetPlacedEventArgs e) => placed.Add(e);
	}

	/// <summary>
	/// An empty answer counts as a cancel (HasFailed false, IsCanceled true) and unreadable
	/// coordinates as a failure; in both cases no instance appears and AssetPlaced is not raised.
	/// </summary>
	[Theory]
	[InlineData("", false)]
	[InlineData("two,three", true)]
	public void APickThatGivesNoPointPlacesNothing(string input, bool failed)
	{
		var doc = PluginHost.Open(Document);
		var strategy = Strategy("Baseplane");
		var placed = 0;
		strategy.AssetPlaced += OnPlaced;
		try
		{
			var result = Place(strategy, Lamp, input);

			Assert.Equal((failed, !failed), (result.HasFailed, result.IsCanceled));
			Assert.Empty(InstancesOf(doc, "Lamp"));
			Assert.Equal(0, placed);
		}
		finally
		{
			strategy.AssetPlaced -= OnPlaced;
		}

		void OnPlaced(object? sender, AssetPlacedEventArgs e) => placed++;
	}

	/// <summary>
	/// The pick is at height 7, above everything in Document. At (1, 1) the Table at height 1 (it
	/// spans 0 to 2) lies above the Ground, so z is 1; at (5, 5) only the Ground at 0 is below; at
	/// (20, 20) the point is outside the Ground's ±10 square, so placement fails and NaN stands for
	/// "no instance".
	/// </summary>
	[Theory]
	[InlineData(1, 1, 1.0)]
	[InlineData(5, 5, 0.0)]
	[InlineData(20, 20, double.NaN)]
	public void SurfacePlacementPutsTheAssetOnTheHighestSurfaceUnderThePoint(double x, double y, double z)
	{
		var doc = PluginHost.Open(Document);

		var result = Place(Strategy("Surface"), Lamp, $"{x},{y},7");

		Assert.Equal(double.IsNaN(z), result.HasFailed);
		// A failed placement must leave no Lamp instance, and a successful one exactly one at the
		// expected height.
		Assert.Equal(double.IsNaN(z) ? [] : new[] { new Point3d(x, y, z) }, InstancesOf(doc, "Lamp").Select(Translation));
	}

	[Fact]
	public void PlacementReusesTheAssetsBlockOfTheOpenedDocumentUntilTheBlockIsDeleted()
	{
		var doc = PluginHost.Open(Document);
		var strategy = Strategy("Baseplane");

		Place(strategy, Crate, "0,0,0");
		// Three instances are the two from Document plus the new one, and a single definition
		// shows that the existing block was reused rather than a new one made.
		Assert.Equal(3, InstancesOf(doc, "Crate").Count());
		Assert.Single(doc.InstanceDefinitions);

		// Deleting the definition also takes its instances with it, which is why only the newly
		// placed instance is left at the end.
		doc.InstanceDefinitions.Delete(doc.InstanceDefinitions.Single(d => d.Name == "Crate"));
		PluginHost.Pump();
		Place(strategy, Crate, "0,0,0");

		var instance = Assert.Single(doc.Objects.OfType<InstanceObject>());
		// The second placement must not reuse the deleted definition; its instance has to point to
		// a live one.
		Assert.False(instance.InstanceDefinition.IsDeleted);
	}

	[Fact]
	public void ABatchOfAssetOperationsChangesTheDocumentInOneUndoStepAndGivesEachItsResult()
	{
		var doc = PluginHost.Open(Document);
		WithSession((session, world) =>
		{
			// Sorting by the translation's x orders the crates placed at Rhino x 1 and x 5, so
			// crates[0] is the one at (1, 0, 0).
			var crates = world.Contents.Where(c => c.Content is ExportedAsset).OrderBy(c => c.Transformation.Column3.x).ToList();
			var progress = new List<int>();
			var operations = new ICadAssetOperation[]
			{
				// Millimetres in the renderer's frame (Y up, Z towards the viewer): Rhino's (2, 3, 0) m.
				new CreateOperation { Asset = Lamp, Transformation = dmat4.Translate(2000, 0, -3000) },
				new ModifyOperation { AssetInstanceId = crates[0].Id, Transformation = dmat4.Translate(0, 0, -1000) * dmat4.Scale(1000) * crates[0].Transformation },
				new DeleteOperation { AssetInstanceId = crates[1].Id },
				new DeleteOperation { AssetInstanceId = new FlatWorldContentInstanceId(-1) },
			};

			// One result is returned for each operation, in the order they were given.
			var results = PluginHost.Wait(session.ExecuteAssetOperationsAsync(new ListProgress(progress), operations));

			// The unknown id fails only its own operation with an ArgumentException; the three
			// operations before it still take effect.
			Assert.Equal([null, null, null, typeof(ArgumentException)], results.Select(r => r.Error?.GetType()));
			// Progress is reported once after each operation, counting 1 to 4, the failed
			// operation included.
			Assert.Equal([1, 2, 3, 4], progress);
			Assert.Equal(new Point3d(2, 3, 0), Translation(Assert.Single(InstancesOf(doc, "Lamp"))));
			Assert.Equal([new Point3d(1, 1, 0)], InstancesOf(doc, "Crate").Select(Translation));

			// A single undo, named after the batch, removes the Lamp and puts both crates back at
			// x 1 and x 5, so the whole batch was recorded as one step.
			Assert.Equal("Modify assets", doc.Undo(redo: false));
			Assert.Empty(InstancesOf(doc, "Lamp"));
			Assert.Equal([new Point3d(1, 0, 0), new Point3d(5, 0, 0)], InstancesOf(doc, "Crate").Select(Translation).OrderBy(p => p.X));
		});
	}

	/// <summary>
	/// The matrices are pure axis scales. A scale of 1e7 on every axis is accepted, while 1.5e7 on
	/// Y alone is refused and adds nothing, so the limit lies between those values.
	/// </summary>
	[Theory]
	[InlineData(1e7, 1e7, 1e7, true)]
	[InlineData(1, 1.5e7, 1, false)]
	public void AnOperationThatScalesBeyondTheLimitIsRefused(double x, double y, double z, bool accepted)
	{
		var doc = PluginHost.Open(Document);
		WithSession((session, _) =>
		{
			var operation = new CreateOperation { Asset = Lamp, Transformation = new dmat4(new dvec3(x, 0, 0), new dvec3(0, y, 0), new dvec3(0, 0, z)) };

			var result = Assert.Single(PluginHost.Wait(session.ExecuteAssetOperationsAsync(null!, operation)));

			Assert.Equal(accepted, result.Error is null);
			Assert.Equal(accepted ? 1 : 0, InstancesOf(doc, "Lamp").Count());
		});
	}

	/// <summary>
	/// Each placement mode name has to match exactly one registered strategy, or Single throws.
	/// </summary>
	private static IAssetPlacementStrategy Strategy(string mode) =>
		PluginHost.Cad.Assets.PlacementStrategies.Single(s => s.PlacementMode == mode);

	/// <summary>Places the asset, answering the host's point prompt with the input line.</summary>
	private static AssetPlacementResult Place(IAssetPlacementStrategy strategy, PlaceableAsset asset, string input)
	{
		// ReadInputLine is a settable static shared by all tests, so the original is kept and
		// restored even when placement throws.
		var readInputLine = RhinoApp.ReadInputLine;
		RhinoApp.ReadInputLine = () => input;
		try
		{
			return PluginHost.Wait(strategy.PlaceAssetAsync(asset, string.Empty));
		}
		finally
		{
			RhinoApp.ReadInputLine = readInputLine;
		}
	}

	/// <summary>
	/// Matching by prefix also counts definitions whose names merely begin with the block name.
	/// </summary>
	private static IEnumerable<InstanceObject> InstancesOf(RhinoDoc doc, string blockName) =>
		doc.Objects.OfType<InstanceObject>().Where(i => i.InstanceDefinition.Name.StartsWith(blockName));

	/// <summary>
	/// M03, M13 and M23 form the translation column of the instance transform; rounding to nine
	/// places lets values such as 0.9999999999 compare equal to an exact Point3d.
	/// </summary>
	private static Point3d Translation(InstanceObject instance) =>
		new(Math.Round(instance.InstanceXform.M03, 9), Math.Round(instance.InstanceXform.M13, 9), Math.Round(instance.InstanceXform.M23, 9));

	/// <summary>Starts live sync of the active document into a viewport that keeps the world, runs the action, stops.</summary>
	private static void WithSession(Action<ICadRenderingSession, IFlatWorldHandle> action)
	{
		var viewport = new WorldViewport();
		// The viewport's world is set during export, through InitializeContext or SetWorld, so it
		// is available once this wait returns.
		var session = PluginHost.Wait(PluginHost.Cad.RenderingSync.ExportAndStartLiveSyncAsync(viewport, ExportTarget.Envision, CancellationToken.None));
		try
		{
			action(session, viewport.World!);
		}
		finally
		{
			// Live sync is stopped even when the action throws, so the next test starts without a
			// running session.
			PluginHost.Wait(PluginHost.Cad.RenderingSync.StopAllLiveSyncAsync());
		}
	}

	/// <summary>
	/// Reports are recorded synchronously, unlike Progress&lt;T&gt;, which posts them to a
	/// synchronization context, so the list is complete as soon as the operations have finished.
	/// </summary>
	private sealed class ListProgress(List<int> reports) : IProgress<int>
	{
		public void Report(int value) => reports.Add(value);
	}

	/// <summary>
	/// Only the world handle is kept; the other viewport calls are ignored.
	/// </summary>
	private sealed class WorldViewport : ILiveViewport
	{
		public IFlatWorldHandle? World { get; private set; }

		public void StartExport() { }
		public void ReportProgress(ProgressInfo progress) { }
		public void FinishExport() { }
		public void InitializeContext(ViewportContext viewportContext, ViewContent viewContent, bool isNewWorld) => World = viewContent.World;
		public void SetWorld(IFlatWorldHandle world) => World = world;
		public void SetCamera(Eltador.Cad.Views.Camera camera) { }
		public void SetCameraSyncState(bool isCameraSyncEnabled) { }
		public void SetAreLiveUpdatesRequested(bool areLiveUpdatesRequested) { }
		public void SetGlobalSectionPlanes(Eltador.Cad.Views.GlobalSectionPlanes globalSectionPlanes) { }
		public void SetSunPosition(Eltador.Cad.Views.SunPosition sunPosition) { }
	}
}
