/*
 * Drives the plug-in's material side through the renderer's ICadMaterials calls on real host
 * documents. It covers listing, reading, writing and importing Eltador materials, their events,
 * naming and version upgrades, and the materials carried in an exported world. Each test opens a
 * fresh document with PluginHost.Open. Every renderer call is waited on with PluginHost.Wait,
 * which plays the host's UI loop so the plug-in's queued work can run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Eltador.Cad.Documents;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.Materials;
using GlmSharp;
using Rhino;
using Rhino.Render;
using Xunit;
using Material = Eltador.Cad.Materials.Material;

namespace Eltador.Rhino.Plugin.Tests;

/// <summary>
/// The renderer's material calls (ICadMaterials, ICadMaterial), the parsing of render materials for the export, and the
/// Eltador material type inside the host.
/// </summary>
public class MaterialsTests
{
	/// <summary>
	/// Type id of the Eltador render material. The document text uses it as the type of a
	/// rendermaterial line, and RenderContentType.NewContentFromTypeId is expected to build an
	/// EltadorRenderMaterial from it.
	/// </summary>
	private const string EltadorType = "a040e9d1-853f-435f-bfb8-5cc4fd88c617";

	// An Eltador grass material with a diffuse texture faded to half, a native physically based material with a bitmap
	// texture, and a plain colour material; one mesh uses each.
	private const string Garden = $"""
		units Meters
		bitmap "brick.png"
		bitmap "oak.png"
		rendermaterial "Lawn" id=lawn type={EltadorType}
		  field Version float=5
		  field EltadorMaterialTypeV5 int=1
		  field EltadorDiffuseColor color=40,160,60
		  field EltadorImageFade double=0.5
		  field EltadorDiffuseTexturePath string="brick.png"
		rendermaterial "Oak floor" id=oak type=pbr
		  field pbr-base-color color=181,137,94
		  child pbr-base-color type=bitmap on=true amount=100
		    field filename string="oak.png"
		material "Lawn" id=lawnmat render=lawn
		material "Oak" id=oakmat render=oak
		material "Red paint" id=red diffuse=200,30,30
		mesh "Garden" material=lawnmat
		  v 0,10,0 10,10,0 10,18,0 0,18,0
		  f 0,1,2,3
		  uv 0,0 1,0 1,1 0,1
		mesh "Floor" material=oakmat
		  v 0,0,0 10,0,0 10,8,0 0,8,0
		  f 0,1,2,3
		  uv 0,0 1,0 1,1 0,1
		mesh "Wall" material=red
		  v 0,0,0 10,0,0 10,0,3 0,0,3
		  f 0,1,2,3
		view "Perspective" location=20,-10,5 target=5,4,1 up=0,0,1 lens=35
		""";

	/// <summary>
	/// Reflection shared by several tests: specular 0.5 with a plain roughness of 0.9.
	/// </summary>
	private static readonly BasicReflectionSettings Matt = new() { Specular = 0.5, Roughness = new PlainRoughnessSettings { Roughness = 0.9 } };

	private static ICadMaterials Materials => PluginHost.Cad.Materials;

	/// <summary>
	/// The renderer's view of the host's active document, which is the one opened last by
	/// PluginHost.Open.
	/// </summary>
	private static ICadDocument Active => PluginHost.Cad.Documents.ActiveDocument;

	/// <summary>Opens the garden and puts its two texture files beside it.</summary>
	private static RhinoDoc OpenGarden()
	{
		// Open writes each document into its own new temporary folder, so textures written beside
		// it never collide between tests.
		var doc = PluginHost.Open(Garden);
		// The files hold only four fixed bytes. The tests compare texture paths, never image
		// contents.
		foreach (var texture in new[] { "brick.png", "oak.png" })
			File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(doc.Path)!, texture), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
		return doc;
	}

	/// <summary>
	/// In the garden only "Lawn" has the Eltador type, so callers expect exactly one entry. The
	/// native PBR material and the plain-colour material are not listed.
	/// </summary>
	private static ICadMaterial[] All() => PluginHost.Wait(Materials.GetAllMaterialsAsync(Active));

	/// <summary>
	/// Single throws when no Eltador render material, or more than one, has exactly this name.
	/// </summary>
	private static EltadorRenderMaterial Eltador(string name) =>
		RhinoDoc.ActiveDoc.RenderMaterials.OfType<EltadorRenderMaterial>().Single(m => m.Name == name);

	/// <summary>
	/// The casts assume a texture albedo backed by a file path. Any other albedo kind throws
	/// InvalidCastException and fails the test.
	/// </summary>
	private static string TexturePath(AlbedoSettings albedo) =>
		((FilepathTextureSource)((ImageTexture)((TextureAlbedoSettings)albedo).Texture).ImageSource).Filepath;

	/// <summary>
	/// Polls for up to five seconds, pumping the UI loop in 20 ms quiet windows between checks. It
	/// then asserts, so a condition still false at the limit fails the test.
	/// </summary>
	private static void WaitUntil(Func<bool> condition)
	{
		var limit = Stopwatch.StartNew();
		while (!condition() && limit.ElapsedMilliseconds < 5000)
			PluginHost.Pump(20);
		Assert.True(condition());
	}

	[Fact]
	public void ListingGivesTheEltadorMaterialsAndReadingOneGivesItsTypeColoursAndTexture()
	{
		OpenGarden();

		var lawn = Assert.Single(All());
		var read = Assert.IsType<GrassMaterial>(PluginHost.Wait(lawn.ReadAsync()));

		Assert.Equal("Lawn", lawn.Name);
		Assert.Equal(MaterialType.Grass, lawn.Preview.MaterialType);
		Assert.Equal("Lawn", read.Name);
		var albedo = Assert.IsType<ColoredTextureAlbedoSettings>(read.Albedo);
		// The stored diffuse colour is 40,160,60. The test only checks that green dominates, so
		// the colour scaling used on read does not matter.
		Assert.True(albedo.Color.y > albedo.Color.x && albedo.Color.y > albedo.Color.z);
		Assert.Equal(0.5, albedo.ImageFade);
		// The stored path "brick.png" is relative. It is read back resolved against the folder of
		// the document's file.
		Assert.Equal(Path.Combine(Path.GetDirectoryName(RhinoDoc.ActiveDoc.Path)!, "brick.png"), TexturePath(albedo));
	}

	[Fact]
	public void ImportUnderANewNameAddsAnEltadorMaterialInOneUndoStep()
	{
		var doc = OpenGarden();
		var water = new WaterMaterial { Name = "Pond", WaterColor = new dvec3(0, 0, 1) };

		// "Pond" is unused in the document, so the import reports New and adds a host render
		// material of the water type.
		var (material, result) = PluginHost.Wait(Materials.ImportMaterialAsync(Active, "Pond", water));

		Assert.Equal(MaterialImportResult.New, result);
		Assert.Equal("Pond", material.Name);
		Assert.Equal(MaterialType.Water, Eltador("Pond").MaterialType);
		Assert.Contains(material, All());
		// A non-null result from Undo shows an undo record existed. The material vanishing after a
		// single undo shows the import was recorded as one step.
		Assert.NotNull(doc.Undo(redo: false));
		Assert.DoesNotContain(doc.RenderMaterials, m => m.Name == "Pond");
	}

	[Fact]
	public void ImportUnderAnEltadorNameReplacesThatMaterialAndUnderANativeNameIsRefused()
	{
		OpenGarden();
		var lawn = Assert.Single(All());
		var glass = new GlassMaterial { Name = "Glass", Albedo = new ColorAlbedoSettings { Color = new dvec3(1, 1, 1) }, Reflection = Matt };

		// "LAWN" matches "Lawn" regardless of case. The existing Eltador material is rewritten in
		// place, and the same ICadMaterial object comes back.
		var (material, result) = PluginHost.Wait(Materials.ImportMaterialAsync(Active, "LAWN", glass));

		Assert.Equal(MaterialImportResult.Replaced, result);
		Assert.Same(lawn, material);
		Assert.Equal(MaterialType.Glass, Eltador("Lawn").MaterialType);
		// "Oak floor" belongs to a native PBR material, so importing under that name throws
		// instead of replacing it.
		Assert.Throws<ArgumentException>(() => PluginHost.Wait(Materials.ImportMaterialAsync(Active, "Oak floor", glass)));
		// The garden starts with two render materials, so neither the replacement nor the refused
		// import added one.
		Assert.Equal(2, RhinoDoc.ActiveDoc.RenderMaterials.Count);
	}

	[Fact]
	public void AddingChangingAndDeletingAnEltadorMaterialReachTheRenderer()
	{
		var doc = OpenGarden();
		// A concurrent queue lets the handlers enqueue from whichever thread raises the events
		// while the test thread reads the count.
		var events = new ConcurrentQueue<string>();
		EventHandler<MaterialAddedEventArgs> added = (_, e) => events.Enqueue("added " + e.Material.Name);
		EventHandler<MaterialChangedEventArgs> changed = (_, e) => events.Enqueue("changed " + e.Material.Name);
		EventHandler<MaterialRemovedEventArgs> removed = (_, e) => events.Enqueue("removed " + e.Material.Name);
		// Pumping before subscribing lets events from opening the garden settle first, so they do
		// not land in the queue.
		PluginHost.Pump();
		Materials.MaterialAdded += added;
		Materials.MaterialChanged += changed;
		Materials.MaterialRemoved += removed;
		try
		{
			// A stock name: the plug-in renames the material as it is added.
			var stone = new EltadorRenderMaterial { Name = "Custom" };
			doc.RenderMaterials.Add(stone);
			// A native PBR material is added too. It must raise no event, which is why exactly
			// three events are awaited.
			doc.RenderMaterials.Add((RenderMaterial)RenderContentType.NewContentFromTypeId(ContentUuids.PhysicallyBasedMaterialType));
			PluginHost.Pump();
			stone.DiffuseColor = System.Drawing.Color.Gray;
			PluginHost.Pump();
			doc.RenderMaterials.Remove(stone);
			WaitUntil(() => events.Count == 3);

			// "Custom" was replaced as it was added, so all three events carry the name "Eltador".
			Assert.Equal(new[] { "added Eltador", "changed Eltador", "removed Eltador" }, events);
			Assert.DoesNotContain(All(), m => m.Name == "Eltador");
		}
		finally
		{
			// The plug-in and its ICad are static and shared by every test, so the handlers must
			// be removed even when an assertion fails.
			Materials.MaterialAdded -= added;
			Materials.MaterialChanged -= changed;
			Materials.MaterialRemoved -= removed;
		}
	}

	[Fact]
	public void WritingChangesTheDocumentsMaterial()
	{
		OpenGarden();
		var lawn = Assert.Single(All());
		var lit = new SelfIlluminatedMaterial
		{
			Name = "Lamp",
			Albedo = new ColorAlbedoSettings { Color = new dvec3(1, 0, 0) },
			Reflection = Matt,
			Illumination = new IlluminationSettings { Color = new dvec3(1, 1, 0), Strength = 500 },
		};

		PluginHost.Wait(lawn.WriteAsync(lit));

		var material = Eltador("Lawn");
		Assert.Equal(MaterialType.SelfIlluminated, material.MaterialType);
		// The albedo (1, 0, 0) is stored on the host material as the 8-bit diffuse colour 255, 0,
		// 0.
		Assert.Equal(255, material.DiffuseColor.R);
		Assert.Equal(0, material.DiffuseColor.G);
		// The illumination strength 500 is stored as the host material's emissive strength.
		Assert.Equal(500, material.EmissiveStrength);
		Assert.IsType<SelfIlluminatedMaterial>(PluginHost.Wait(lawn.ReadAsync()));
	}

	/// <summary>Every kind of material the renderer writes comes back as the same kind (the stored type number round trip).</summary>
	[Theory]
	[InlineData(typeof(DefaultMaterial))]
	[InlineData(typeof(GrassMaterial))]
	[InlineData(typeof(WaterMaterial))]
	[InlineData(typeof(FoliageMaterial))]
	[InlineData(typeof(ClearcoatMaterial))]
	[InlineData(typeof(CarpetMaterial))]
	[InlineData(typeof(SelfIlluminatedMaterial))]
	[InlineData(typeof(GlassMaterial))]
	public void AWrittenMaterialReadsBackAsTheSameKind(Type kind)
	{
		OpenGarden();
		var lawn = Assert.Single(All());
		var albedo = new ColorAlbedoSettings { Color = new dvec3(0.5, 0.5, 0.5) };
		var full = new FullReflectionSettings { Specular = 0.5, Roughness = Matt.Roughness };
		// The material is chosen by the type's name. GlassMaterial is the last InlineData entry
		// and takes the fallback arm.
		Material material = kind.Name switch
		{
			nameof(DefaultMaterial) => new DefaultMaterial { Albedo = albedo, Reflection = full },
			nameof(GrassMaterial) => new GrassMaterial { Albedo = albedo, Reflection = Matt, GrassSettings = new GrassSettings { Height = 0.2 } },
			nameof(WaterMaterial) => new WaterMaterial(),
			nameof(FoliageMaterial) => new FoliageMaterial { Albedo = albedo, Reflection = Matt },
			nameof(ClearcoatMaterial) => new ClearcoatMaterial { Albedo = albedo, Reflection = full },
			nameof(CarpetMaterial) => new CarpetMaterial { Albedo = albedo, Reflection = Matt, CarpetSettings = new CarpetSettings { Height = 0.01 } },
			nameof(SelfIlluminatedMaterial) => new SelfIlluminatedMaterial { Albedo = albedo, Reflection = Matt, Illumination = new IlluminationSettings { Strength = 1 } },
			_ => new GlassMaterial { Albedo = albedo, Reflection = Matt },
		};

		PluginHost.Wait(lawn.WriteAsync(material));

		Assert.IsType(kind, PluginHost.Wait(lawn.ReadAsync()));
	}

	/// <summary>Older materials are upgraded when read: the version 4 type number moves over, and before version 3 an
	/// emissive default material becomes self-illuminated.</summary>
	[Theory]
	[InlineData(4, 6, 0, typeof(SelfIlluminatedMaterial))]
	[InlineData(4, 2, 0, typeof(WaterMaterial))]
	[InlineData(2, 0, 100, typeof(SelfIlluminatedMaterial))]
	[InlineData(2, 0, 0, typeof(DefaultMaterial))]
	public void AnOlderMaterialIsUpgradedWhenRead(int version, int storedType, double emissiveStrength, Type expected)
	{
		// Both the old type field and the version 5 type field are written. The version 5 field is
		// left at 0, so the stored version decides which field is read.
		PluginHost.Open($"""
			rendermaterial "Old" type={EltadorType}
			  field Version float={version}
			  field EltadorMaterialType int={storedType}
			  field EltadorMaterialTypeV5 int=0
			  field EltadorEmissiveStrength double={emissiveStrength}
			""");

		// Reading is what upgrades the material. The following assertions check the kind read back
		// and that the stored version was raised.
		var read = PluginHost.Wait(Assert.Single(All()).ReadAsync());

		Assert.IsType(expected, read);
		// After the read, the host material carries the current version, so the upgrade is written
		// into the document as well as returned.
		Assert.Equal(EltadorRenderMaterial.CurrentVersion, Eltador("Old").Version);
	}

	/// <summary>The host hands a native material to an Eltador one when the user changes its type (MatchData): a frosted
	/// glass becomes solid glass, and a plain material matched after it is no longer.</summary>
	[Fact]
	public void AMaterialChangedIntoAnEltadorMaterialTakesOverTheNativeKind()
	{
		PluginHost.Open("""
			units Meters
			rendermaterial "Frosted glass" type=pbr
			rendermaterial "Red paint" type=pbr
			""");
		// Snapshots the two native materials before the Eltador one is created. That material is
		// never added to the document.
		var native = RhinoDoc.ActiveDoc.RenderMaterials.ToList();
		var material = new EltadorRenderMaterial();

		// MatchData takes over settings from the native material. The material named "Frosted
		// glass" turns on IsSolidGlass.
		material.MatchData(native.Single(m => m.Name == "Frosted glass"));
		Assert.True(material.IsSolidGlass);
		// Matching a second native material replaces the first match, so IsSolidGlass goes back to
		// false.
		material.MatchData(native.Single(m => m.Name == "Red paint"));
		Assert.False(material.IsSolidGlass);
	}

	[Fact]
	public void ADefaultNameGivenInADocumentNotYetCachedIsNoLongerProposed()
	{
		var doc = OpenGarden();
		// A fresh cache has not seen this document yet. Change must still account for the
		// document's names, or the proposal would be the bare "Eltador".
		var cache = new EltadorRenderMaterialNameCache();

		// Registering a material named "Eltador" marks that name as taken, so the next proposal is
		// "Eltador (1)".
		cache.Change(doc, new EltadorRenderMaterial { Name = "Eltador" });

		Assert.Equal("Eltador (1)", cache.GetNameProposal(doc));
	}

	[Fact]
	public void SanitizingCutsALongNameAndValidationCountsTheNamesInUse()
	{
		OpenGarden();

		// A 300-character name is cut to 288 characters. A name under that length comes back
		// unchanged.
		var sanitized = PluginHost.Wait(Materials.SanitizeMaterialNameAsync(new string('x', 300)));
		// "oak FLOOR" matches "Oak floor" regardless of case, so one duplicate is counted.
		var taken = PluginHost.Wait(Materials.ValidateMaterialNameAsync(Active, "oak FLOOR"));
		var free = PluginHost.Wait(Materials.ValidateMaterialNameAsync(Active, "Marble"));

		Assert.Equal(new string('x', 288), sanitized);
		Assert.Equal("Short", PluginHost.Wait(Materials.SanitizeMaterialNameAsync("Short")));
		Assert.Equal(1, taken.NumberOfNameDuplicates);
		Assert.Equal(0, free.NumberOfNameDuplicates);
		// A duplicated name still counts as valid. Validation only reports how many materials
		// already use it.
		Assert.True(taken.IsNameValid);
	}

	[Fact]
	public void ANewEltadorMaterialGetsAProposedName()
	{
		// The document already holds "Eltador" and "Eltador (2)", so the first free numbered
		// proposal is "Eltador (1)".
		var doc = PluginHost.Open($"""
			rendermaterial "Eltador" type={EltadorType}
			rendermaterial "Eltador (2)" type={EltadorType}
			""");

		// Select is lazy, so the materials are added one by one only when ToArray runs below. Each
		// rename sees the names taken by the earlier adds.
		var names = new[] { "Eltador", "Custom", "Eltador (7)", "Walnut" }.Select(name =>
		{
			var material = new EltadorRenderMaterial { Name = name };
			doc.RenderMaterials.Add(material);
			return material.Name;
		});

		// Trace: "Eltador" is taken and becomes "Eltador (1)". "Custom" then gets "Eltador (3)",
		// because (1) and (2) are now taken. "Eltador (7)" becomes the next free "Eltador (4)".
		// "Walnut" is kept as given.
		Assert.Equal(new[] { "Eltador (1)", "Eltador (3)", "Eltador (4)", "Walnut" }, names.ToArray());
	}

	[Fact]
	public void TheHostMakesTheEltadorTypeByItsIdAndPreviewsIt()
	{
		var doc = PluginHost.Open("units Meters");
		// The host builds content from the type id alone, and the result must be the plug-in's own
		// EltadorRenderMaterial.
		var material = Assert.IsType<EltadorRenderMaterial>(RenderContentType.NewContentFromTypeId(new Guid(EltadorType)));
		material.DiffuseColor = System.Drawing.Color.FromArgb(255, 0, 0);
		doc.RenderMaterials.Add(material);

		// TextureGeneration.Skip builds the preview material without texture images. Only its
		// diffuse colour is compared.
		var preview = material.ToMaterial(RenderTexture.TextureGeneration.Skip);

		Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0).ToArgb(), preview.DiffuseColor.ToArgb());
	}

	[Fact]
	public void TheExportedWorldCarriesEachMaterialParsedWithItsTypeColoursAndTexture()
	{
		var doc = OpenGarden();
		// Holds the last world handed over by the plug-in, so the test can read the exported
		// materials.
		var viewport = new WorldViewport();
		var folder = Path.GetDirectoryName(doc.Path)!;
		try
		{
			PluginHost.Wait(PluginHost.Cad.RenderingSync.ExportAndStartLiveSyncAsync(viewport, ExportTarget.Envision, CancellationToken.None));
			// The export hands the world over asynchronously, so the UI loop is played until the
			// viewport has received one.
			WaitUntil(() => viewport.World != null);
			var materials = viewport.World!.World.Materials.Materials.Values.ToList();

			// There is one material per mesh: Lawn, Oak floor and Red paint.
			Assert.Equal(3, materials.Count);
			var lawn = Assert.IsType<GrassMaterial>(materials.Single(m => m.Name == "Lawn"));
			Assert.Equal(Path.Combine(folder, "brick.png"), TexturePath(lawn.Albedo));
			// Only the end of the native materials' names is fixed, so any prefix added on export
			// is accepted.
			var oak = Assert.IsType<DefaultMaterial>(materials.Single(m => m.Name.EndsWith("Oak floor")));
			Assert.Equal(Path.Combine(folder, "oak.png"), TexturePath(oak.Albedo));
			var red = Assert.IsType<DefaultMaterial>(materials.Single(m => m.Name.EndsWith("Red paint")));
			var colour = Assert.IsType<ColorAlbedoSettings>(red.Albedo).Color;
			// The stored colour is 200,30,30. The bound under 0.05 sits below 30/255 ≈ 0.118, so
			// the check fails if the colour is only divided by 255.
			Assert.True(colour.x > 0.5 && colour.y < 0.05);
		}
		finally
		{
			// Live sync is stopped even after a failed assertion, so the next test does not
			// inherit a running session.
			PluginHost.Wait(PluginHost.Cad.RenderingSync.StopAllLiveSyncAsync());
		}
	}

	/// <summary>Keeps the world of the renderer's viewport.</summary>
	private sealed class WorldViewport : ILiveViewport
	{
		/// <summary>
		/// Volatile, so the polling loop in WaitUntil sees a world written from whichever thread
		/// the plug-in calls the viewport on.
		/// </summary>
		public volatile IFlatWorldHandle? World;

		public void StartExport() { }
		public void ReportProgress(ProgressInfo progress) { }
		public void FinishExport() { }
		/// <summary>
		/// Both the initial context and later world updates overwrite the handle, so World always
		/// holds the most recent one.
		/// </summary>
		public void InitializeContext(ViewportContext viewportContext, ViewContent viewContent, bool isNewWorld) => World = viewContent.World;
		public void SetWorld(IFlatWorldHandle world) => World = world;
		public void SetCamera(Camera camera) { }
		public void SetCameraSyncState(bool isCameraSyncEnabled) { }
		public void SetAreLiveUpdatesRequested(bool areLiveUpdatesRequested) { }
		public void SetGlobalSectionPlanes(GlobalSectionPlanes globalSectionPlanes) { }
		public void SetSunPosition(SunPosition sunPosition) { }
	}
}
