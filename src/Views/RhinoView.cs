/*
 * Represents one named view of a document, found each time by its current name rather than by a
 * stored index. Every async operation runs its body on the CAD dispatcher and calls VerifyAccess
 * first, so it fails once the document is invalid, the view has been marked deleted, or no named
 * view has the name. RhinoViews calls MarkDeleted when the view disappears. Renames made through
 * SetAsync update Name and report back through RhinoViews.FireRename.
 */
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Base;
using Eltador.Cad.Documents;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.RenderingSync;
using Eltador.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using IExportSession = Eltador.Rhino.Plugin.RenderingSync.IExportSession;

namespace Eltador.Rhino.Plugin.Views
{
	public partial class RhinoView : ICadView
	{
		/// <summary>
		/// This is the limit checked by RhinoViews.ValidateViewNameAsync.
		/// </summary>
		public const int MaxViewNameLength = 30_000;

		private readonly RhinoDocument _document;
		private readonly ICadDispatcher _dispatcher;
		private readonly RhinoCameraParser _cameraParser;
		private readonly RhinoViews _views;
		private readonly NativeViewEditor _viewEditor;
		private readonly CurrentRenderingStateProvider _renderingStateProvider;
		private readonly ISynchronizedEventQueue _eventQueue;
		private readonly IExportSessionFactory _exportSessionFactory;
		private readonly RhinoClippingPlaneParser _clippingPlaneParser;
		/// <summary>
		/// This flag is set only by MarkDeleted and never cleared. After it is set, VerifyAccess
		/// always throws.
		/// </summary>
		private bool _isDeleted;

		public RhinoView(RhinoDocument document, string name, ICadDispatcher dispatcher,
			RhinoCameraParser cameraParser, RhinoViews views, NativeViewEditor viewEditor,
			CurrentRenderingStateProvider renderingStateProvider, ISynchronizedEventQueue eventQueue,
			IExportSessionFactory exportSessionFactory, RhinoClippingPlaneParser clippingPlaneParser)
		{
			_document = document;
			Name = name;
			_dispatcher = dispatcher;
			_cameraParser = cameraParser;
			_views = views;
			_viewEditor = viewEditor;
			_renderingStateProvider = renderingStateProvider;
			_eventQueue = eventQueue;
			_exportSessionFactory = exportSessionFactory;
			_clippingPlaneParser = clippingPlaneParser;
		}

		public ICadDocument Document => _document;
		public string Name { get; private set; }

		public async Task<ViewProperty[]> GetLockedPropertiesAsync()
		{
			return await _dispatcher.InvokeAsync(() =>
			{
				VerifyAccess();
				// No property is ever reported as locked.
				return new ViewProperty[0];
			});
		}

		public async Task<(ViewProperty Property, ViewPropertySetResult)[]> SetAsync(ViewProperties viewProperties)
		{
			// This runs through InvokeAndFlushAsync with the same event queue that FireRename
			// posts the rename event to.
			return await _dispatcher.InvokeAndFlushAsync(_eventQueue, () =>
			{
				VerifyAccess();

				var oldName = Name;
				var newName = viewProperties.Name;
				
				// GetViewIndex still looks up the old name here, so the view must be found before
				// Name changes.
				var result = _viewEditor.ModifyView(
					_document.Document,
					GetViewIndex(),
					newName,
					viewProperties.Camera,
					viewProperties.SunPosition);

				// Name changes only when the editor reports the name as set. Otherwise the
				// old name is kept, and later lookups still find the view.
				if (result.Contains((ViewProperty.Name, ViewPropertySetResult.SetOk)))
				{
					// Update name in case name has changed.
					Name = newName;
					_views.FireRename(this, oldName);
				}

				return result;
			});
		}

		public async Task<Camera> GetCameraAsync()
		{
			return await _dispatcher.InvokeAsync(() =>
			{
				VerifyAccess();
				return GetCamera();
			});
		}

		/// <summary>
		/// This method does not call the dispatcher or VerifyAccess. The caller must already be on
		/// the dispatcher, and the view must exist, or GetViewInfo indexes with -1.
		/// </summary>
		public Camera GetCamera()
		{
			return _cameraParser.GetCamera(
				GetViewInfo().Viewport,
				_document.Document.ModelUnitSystem
			);
		}

		public async Task<SunPosition> GetSunPositionAsync()
		{
			return await _dispatcher.InvokeAsync<SunPosition>(() =>
			{
				VerifyAccess();
				// After the access check, this always returns null.
				return null;
			});
		}

		public async Task<IFlatWorldHandle> ExportWorldAsync(IExportProgress exportProgress)
		{
			return await _dispatcher.InvokeAsync(() =>
			{
				VerifyAccess();
				// When this document is the one currently rendered, the live session's world is
				// returned instead of running a new export.
				if (ReferenceEquals(_document, _renderingStateProvider.CurrentState.RenderedDocument))
				{
					return _renderingStateProvider.CurrentState.Session.CurrentWorld;
				}

				// Otherwise a temporary export session is created, initialized for this view, and
				// disposed when the lambda returns.
				using var session = _exportSessionFactory.Create(_document);
				session.Initialize(null, this);
				return session.ViewContent.World;
			});
		}

		public async Task<ViewSectionPlanes> GetViewSectionPlanesAsync()
		{
			return await _dispatcher.InvokeAsync(() =>
			{
				VerifyAccess();

				var doc = (RhinoDocument)Document;

				// Create a temporary viewport for setting clipping planes.
				using var viewportInfo = new RhinoViewport();

				// The diff aggregation context stays open until the lambda returns.
				using var providerSession = _renderingStateProvider.CurrentState.Session?.OpenDiffAggregationContext();

				// Apply view's viewport to the temporary viewport.
				doc.Document.NamedViews.Restore(GetViewIndex(), viewportInfo);

				// Only clipping planes whose viewport ids contain the temporary viewport's id are
				// kept. Each one adds one or two plane vectors, which are then flattened into a
				// single list.
				var clippingPlaneEltadorPlanes = doc.Document.Objects
					.FindByObjectType(ObjectType.ClippingPlane)
					.OfType<ClippingPlaneObject>()
					.Where(x => x.ClippingPlaneGeometry.ViewportIds().Contains(viewportInfo.Id))
					.SelectMany(nativePlane => _clippingPlaneParser.ParseClippingPlaneObject(nativePlane, doc.Document))
					.ToList();

				return ViewSectionPlanes.CreateFromSectionPlanes(clippingPlaneEltadorPlanes.ToArray());
			});
		}


		/// <summary>
		/// The checks run in order: first the document, then the deleted flag, then the name
		/// lookup.
		/// </summary>
		public void VerifyAccess()
		{
			_document.VerifyAccess();

			if (_isDeleted)
				throw new ObjectInvalidException(this);

			if (GetViewIndex() < 0)
				throw new ObjectInvalidException(this);
		}

		public int GetViewIndex()
		{
			// The index is looked up again on every call because indices shift when views are
			// added or removed. FindByName returns -1 when the name is missing.
			return _document.Document.NamedViews.FindByName(Name);
		}

		public ViewInfo GetViewInfo()
		{
			return _document.Document.NamedViews[GetViewIndex()];
		}

		public void MarkDeleted()
		{
			_isDeleted = true;
		}
	}
}
