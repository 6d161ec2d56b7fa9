/*
 * These tests drive the plug-in's views service against a scene with two named views.
 * `OpenTwoViews` loads the script and pairs the Rhino document with its CAD document. `Events`
 * records the added, removed and changed events fired while an action runs. Cameras, names and
 * section planes are read back through `ICadView`, and approximate values are compared to 6
 * decimals through the `AssertClose` overloads.
 */
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.Views;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Xunit;

namespace Eltador.Rhino.Plugin.Tests;

public class ViewsTests
{
	// Millimeters, so that every camera passes the unit conversion. "Street" is saved from the Perspective viewport, which the
	// clipping plane (with depth, so two planes) clips; "Plan" is saved from a viewport of its own.
	private const string TwoViews = """
		units Millimeters
		mesh "Floor"
		  v 0,0,0 10000,0,0 10000,8000,0 0,8000,0
		  f 0,1,2,3
		clippingplane "Cut" origin=0,0,2000 normal=0,0,-1 depth=1000 enabled=true views=Perspective
		view "Perspective" location=22000,-16000,10000 target=5000,4000,1500 up=0,0,1 lens=35
		namedview "Street" viewport=Perspective location=5000,-20000,1700 target=5000,4000,1700 lens=28
		namedview "Plan" location=5000,4000,40000 direction=0,0,-1 up=0,1,0 projection=parallel frustum=-10000,10000,-6000,6000
		""";

	private static ICadViews Views => PluginHost.Cad.Views;

	/// <summary>
	/// Each call opens the script afresh, so every test starts from the same two named views.
	/// </summary>
	private static (RhinoDoc Doc, ICadDocument Document) OpenTwoViews()
	{
		var doc = PluginHost.Open(TwoViews);
		return (doc, PluginHost.Cad.Documents.ActiveDocument);
	}

	/// <summary>
	/// `Single` throws when no view has the name, and also when more than one has it, which makes a
	/// duplicate a failure too.
	/// </summary>
	private static ICadView View(ICadDocument document, string name) =>
		PluginHost.Wait(Views.GetAllViewsAsync(document)).Single(v => v.Name == name);

	/// <summary>Runs the action and returns what the event handler saw meanwhile.</summary>
	private static List<string> Events(Action action)
	{
		// Handlers may run off the test thread, so every access to the list goes through a lock on
		// it.
		var seen = new List<string>();
		EventHandler<ViewAddedEventArgs> added = (_, e) => { lock (seen) seen.Add($"added {e.View.Name}"); };
		EventHandler<ViewRemovedEventArgs> removed = (_, e) => { lock (seen) seen.Add($"removed {e.View.Name}"); };
		EventHandler<ViewChangedEventArgs> changed = (_, e) => { lock (seen) seen.Add($"changed {e.OldName} -> {e.View.Name}"); };
		Views.ViewAdded += added;
		Views.ViewRemoved += removed;
		Views.ViewChanged += changed;
		try
		{
			action();
			// The pump runs before the handlers are detached, so events that are still queued
			// after the action reach the list.
			PluginHost.Pump();
		}
		finally
		{
			Views.ViewAdded -= added;
			Views.ViewRemoved -= removed;
			Views.ViewChanged -= changed;
		}
		// The list is copied under the lock, so later events cannot change the returned list.
		lock (seen)
			return seen.ToList();
	}

	[Fact]
	public void ListingReturnsTheDocumentsNamedViews()
	{
		var (_, document) = OpenTwoViews();

		var views = PluginHost.Wait(Views.GetAllViewsAsync(document));

		Assert.Equal(new[] { "Plan", "Street" }, views.Select(v => v.Name).OrderBy(n => n));
		Assert.All(views, v => Assert.Same(document, v.Document));
	}

	[Fact]
	public void CreatingAViewSavesTheActiveCameraAndRaisesViewAdded()
	{
		var (doc, document) = OpenTwoViews();
		// `active` is taken before the view is created, so the checks below can show that the
		// creation left this viewport's camera unchanged.
		var active = new ViewInfo(doc.Views.ActiveView.ActiveViewport).Viewport;
		// The camera is built in the document's model units, which are millimeters here.
		var camera = new RhinoCameraParser().GetCamera(active, doc.ModelUnitSystem);

		var events = Events(() => PluginHost.Wait(Views.CreateViewAsync(new ViewportSnapshot { Document = document, Camera = camera }, "Entry")));

		Assert.Equal(new[] { "added Entry" }, events);
		var saved = doc.NamedViews[doc.NamedViews.FindByName("Entry")].Viewport;
		AssertClose(active.CameraLocation.X, saved.CameraLocation.X);
		AssertClose(active.CameraLocation.Y, saved.CameraLocation.Y);
		AssertClose(active.CameraLocation.Z, saved.CameraLocation.Z);
		AssertClose(active.Camera35mmLensLength, saved.Camera35mmLensLength);
		// The active viewport keeps its own camera.
		var after = new ViewInfo(doc.Views.ActiveView.ActiveViewport).Viewport;
		// Exact equality is used here, unlike the tolerant checks above, because the active
		// viewport must not be touched at all.
		Assert.Equal(active.CameraLocation, after.CameraLocation);
		Assert.Equal(active.FrustumTop, after.FrustumTop);
		Assert.Contains(PluginHost.Wait(Views.GetAllViewsAsync(document)), v => v.Name == "Entry");
	}

	[Theory]
	[InlineData(RhinoView.MaxViewNameLength, true)]
	[InlineData(RhinoView.MaxViewNameLength + 1, false)]
	public void NameValidationRefusesNamesOverTheLimit(int length, bool valid)
	{
		// The two cases sit on either side of the limit: exactly `MaxViewNameLength` passes, and
		// one more character fails with an error message.
		var result = PluginHost.Wait(Views.ValidateViewNameAsync(new string('v', length)));

		Assert.Equal(valid, result.IsNameValid);
		Assert.Equal(valid, result.ErrorMessage == null);
	}

	[Fact]
	public void RenamingRaisesViewChangedWithTheNewName()
	{
		var (doc, document) = OpenTwoViews();
		var view = View(document, "Street");
		(ViewProperty, ViewPropertySetResult)[] result = null!;

		// The change event carries the old name, and `view.Name` below must already show the new
		// one.
		var events = Events(() => result = PluginHost.Wait(view.SetAsync(new ViewProperties { Name = "Front" })));

		Assert.Equal(new[] { (ViewProperty.Name, ViewPropertySetResult.SetOk) }, result);
		Assert.Equal(new[] { "changed Street -> Front" }, events);
		Assert.Equal("Front", view.Name);
		Assert.True(doc.NamedViews.FindByName("Front") >= 0);
		// The renamed view is still the same live view.
		Assert.NotNull(PluginHost.Wait(view.GetCameraAsync()));
	}

	[Fact]
	public void RenamingToATakenNameFailsAndKeepsTheName()
	{
		var (doc, document) = OpenTwoViews();
		var view = View(document, "Street");

		// A refused rename must raise no event and must leave the document with its two named
		// views.
		var events = Events(() => Assert.Equal(new[] { (ViewProperty.Name, ViewPropertySetResult.Error) },
			PluginHost.Wait(view.SetAsync(new ViewProperties { Name = "Plan" }))));

		Assert.Empty(events);
		Assert.Equal("Street", view.Name);
		Assert.Equal(2, doc.NamedViews.Count);
	}

	[Fact]
	public void DeletingAViewRaisesViewRemovedAndTheViewGoesInvalid()
	{
		var (doc, document) = OpenTwoViews();
		var view = View(document, "Plan");

		var events = Events(() => doc.NamedViews.Delete(doc.NamedViews.FindByName("Plan")));

		Assert.Equal(new[] { "removed Plan" }, events);
		// Once the named view is deleted, the handle still exists but any camera read on it must
		// fail.
		Assert.ThrowsAny<Exception>(() => PluginHost.Wait(view.GetCameraAsync()));
		Assert.Equal(new[] { "Street" }, PluginHost.Wait(Views.GetAllViewsAsync(document)).Select(v => v.Name));
	}

	/// <summary>
	/// The two cameras cover both kinds, perspective and orthogonal. Their orientations go through
	/// `Rotation`, so they are unit quaternions.
	/// </summary>
	public static TheoryData<Camera> Cameras => new()
	{
		new PerspectiveCamera
		{
			Position = new dvec3(1, 2, -3),
			Orientation = Rotation(0.1, 0.7, -0.2, 0.68),
			FieldOfView = new FieldOfView { Orientation = FieldOfViewOrientation.Vertical, Angle = 0.8 },
		},
		new OrthogonalCamera
		{
			Position = new dvec3(5, 40, -4),
			Orientation = Rotation(-0.7071, 0, 0, 0.7071),
			OrthoWindow = new dvec4(-10, 10, -6, 6),
		},
	};

	[Theory]
	[MemberData(nameof(Cameras))]
	public void AViewsCameraReadBackEqualsTheCameraItWasGiven(Camera camera)
	{
		var (_, document) = OpenTwoViews();
		var view = View(document, "Street");

		// Setting a camera must report success for every property and, per the check below, raise
		// no change event.
		var events = Events(() => Assert.All(PluginHost.Wait(view.SetAsync(new ViewProperties { Camera = camera })),
			r => Assert.Equal(ViewPropertySetResult.SetOk, r.Item2)));
		var read = PluginHost.Wait(view.GetCameraAsync());

		Assert.Empty(events);
		Assert.Equal(camera.GetType(), read.GetType());
		AssertClose(camera.Position, read.Position);
		var (q, r) = (camera.Orientation, read.Orientation);
		// q and -q are the same rotation, so the test compares the absolute dot product with 1
		// rather than the components.
		AssertClose(1, Math.Abs(q.x * r.x + q.y * r.y + q.z * r.z + q.w * r.w));
		if (camera is PerspectiveCamera perspective)
			AssertClose(perspective.FieldOfView.Angle, ((PerspectiveCamera)read).FieldOfView.Angle);
		else
			AssertClose(((OrthogonalCamera)camera).OrthoWindow, ((OrthogonalCamera)read).OrthoWindow);
	}

	[Theory]
	[InlineData("Street", 2)]
	[InlineData("Plan", 0)]
	public void SectionPlanesAreThoseOfTheViewportTheViewWasSavedFrom(string name, int count)
	{
		var (_, document) = OpenTwoViews();

		// Only "Street" was saved from the clipped Perspective viewport; the one clipping plane
		// with depth gives it two section planes.
		var planes = PluginHost.Wait(View(document, name).GetViewSectionPlanesAsync()).SectionPlanes;

		Assert.Equal(count, planes.Length);
		if (count > 0)
			AssertClose(new dvec4(0, 1, 0, 2), planes[0]);
	}

	[Fact]
	public void ExportingAViewsWorldWithoutRenderingGivesTheDocumentsContent()
	{
		var (_, document) = OpenTwoViews();

		// No rendering is requested, so the world holds only the document's content: the one
		// "Floor" mesh.
		var world = PluginHost.Wait(View(document, "Street").ExportWorldAsync(null!));

		Assert.Single(world.Contents);
	}

	private static dquat Rotation(double x, double y, double z, double w)
	{
		// For (0.1, 0.7, -0.2, 0.68) the length is √1.0024 ≈ 1.0012, and dividing by it gives a
		// unit quaternion.
		var length = Math.Sqrt(x * x + y * y + z * z + w * w);
		return new dquat(x / length, y / length, z / length, w / length);
	}

	private static void AssertClose(double expected, double actual) => Assert.Equal(expected, actual, 6);

	/// <summary>
	/// Padding w with 0 on both sides lets the 3-vector check reuse the 4-vector comparison.
	/// </summary>
	private static void AssertClose(dvec3 expected, dvec3 actual) => AssertClose(new dvec4(expected, 0), new dvec4(actual, 0));

	private static void AssertClose(dvec4 expected, dvec4 actual)
	{
		AssertClose(expected.x, actual.x);
		AssertClose(expected.y, actual.y);
		AssertClose(expected.z, actual.z);
		AssertClose(expected.w, actual.w);
	}
}
