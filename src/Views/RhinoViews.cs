/*
 * Keeps a list of view wrappers for each open document. A document's list is filled when it opens
 * and dropped when it closes. On each application idle, the active document's named views are
 * compared by name with its list. Views that vanished are removed and marked deleted, new names
 * get wrappers, and ViewRemoved or ViewAdded is raised through the event queue. Renames come from
 * RhinoView through FireRename instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Async;
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Localization;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Threading;
using Rhino;

namespace Eltador.Rhino.Plugin.Views
{
	public partial class RhinoViews : IRhinoViews
	{
		/// <summary>
		/// An entry exists only between a document's opening and closing. Lookups for any other
		/// document throw KeyNotFoundException.
		/// </summary>
		private readonly Dictionary<ICadDocument, List<RhinoView>>
			_viewsOfOpenDocuments = new Dictionary<ICadDocument, List<RhinoView>>();

		private readonly ICadDispatcher _dispatcher;
		private readonly IRhinoViewFactory _viewFactory;
		private readonly NativeViewEditor _nativeViewEditor;
		private readonly ISynchronizedEventQueue _eventQueue;
		private readonly ILogger _logger;
		private readonly IRhinoDocuments _documents;


		public RhinoViews(ICadDispatcher dispatcher,
			IRhinoDocuments documents,
			IRhinoViewFactory viewFactory,
			NativeViewEditor nativeViewEditor,
			ISynchronizedEventQueue eventQueue,
			ILogger logger)
		{
			_dispatcher = dispatcher;
			_viewFactory = viewFactory;
			_nativeViewEditor = nativeViewEditor;
			_eventQueue = eventQueue;
			_logger = logger;
			_documents = documents;
			documents.DocumentOpening += OnDocumentOpening;
			documents.DocumentClosing += OnDocumentClosing;

			// This covers a document that is already open when this object is built.
			// SingleOrDefault throws if more than one is open.
			var activeDocument = documents.GetAllDocuments()
				.SingleOrDefault();

			if (activeDocument != null)
			{
				OnDocumentOpening(this, new DocumentOpeningEventArgs
				{
					Document = activeDocument
				});
			}

			RhinoApp.Idle += OnIdle;
		}

		public async Task<ICadView[]> GetAllViewsAsync(ICadDocument document)
		{
			return await _dispatcher.InvokeAsync(() =>
			{
				VerifyAccess(document);
				return _viewsOfOpenDocuments[document]
					.ToArray<ICadView>();
			});
		}

		public Task<bool> CanCreateViewAsync(ICadDocument document, ProjectionState projectionState)
		{
			// This returns true for every document and projection.
			return Task.FromResult(true);
		}

		public async Task CreateViewAsync(ViewportSnapshot viewportSnapshot, string viewName)
		{
			await _dispatcher.InvokeAsync(() =>
			{
				RhinoDoc doc = GetVerifiedDoc(viewportSnapshot.Document);

				_nativeViewEditor.CreateView(doc, viewName, viewportSnapshot.Camera);

				// Reconciling immediately raises ViewAdded without waiting for the next idle.
				Update(doc);
			});
		}

		public Task<ViewNameValidationResult> ValidateViewNameAsync(string name)
		{
			// Only the length is checked, so empty or duplicate names pass. A name of 30001
			// characters is rejected.
			if (name.Length > RhinoView.MaxViewNameLength)
			{
				return Task.FromResult(new ViewNameValidationResult
				{
					IsNameValid = false,
					ErrorMessage = string.Format(ViewManagement.InvalidName_NameToLongError_Body,
						RhinoView.MaxViewNameLength)
				});
			}

			return Task.FromResult(new ViewNameValidationResult
			{
				IsNameValid = true
			});
		}

		public event EventHandler<ViewAddedEventArgs> ViewAdded;
		public event EventHandler<ViewRemovedEventArgs> ViewRemoved;
		public event EventHandler<ViewChangedEventArgs> ViewChanged;
		public event EventHandler<OpenViewPanelRequestedEventArgs> OpenViewPanelRequested;


		private void OnDocumentOpening(object sender, DocumentOpeningEventArgs e)
		{
			RhinoDocument rhinoDocument = (RhinoDocument)e.Document;
			List<RhinoView> viewsOfDocument = new List<RhinoView>();
			foreach (var view in rhinoDocument.Document.NamedViews)
				viewsOfDocument.Add(CreateView(rhinoDocument, view.Name));

			// Add throws if the same document is opened twice without closing in between.
			_viewsOfOpenDocuments.Add(rhinoDocument, viewsOfDocument);
			rhinoDocument.Views = new RhinoDocumentViews(rhinoDocument.Document, viewsOfDocument);
		}

		private void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
		{
			_viewsOfOpenDocuments.Remove(e.Document);
		}

		void OnIdle(object sender, EventArgs eventArgs)
		{
			try
			{
				// Only the active document is reconciled, and any exception is logged instead of
				// escaping the idle handler.
				if (RhinoDoc.ActiveDoc != null)
					Update(RhinoDoc.ActiveDoc);
			}
			catch (Exception e)
			{
				_logger.LogException(e);
			}
		}

		private void Update(RhinoDoc activeDoc)
		{
			// Documents that are not tracked are skipped.
			if (!_documents.TryGetDocument(activeDoc, out var rhinoDocument))
				return;

			var doc = rhinoDocument.Document;
			
			var views = _viewsOfOpenDocuments[rhinoDocument];

			// Views are matched only by name. A rename made outside SetAsync, such as A to B,
			// shows up as A removed and a new view B added.
			var currentViewNames = new HashSet<string>(doc.NamedViews.Select(x => x.Name));

			var deletedViews = views
				.Where(x => !currentViewNames.Contains(x.Name))
				.ToList();

			// New names are collected before any removal, against the list as it stood.
			var createdViews = currentViewNames
				.Where(name => views.All(existingView => existingView.Name != name))
				.Select(x => CreateView(rhinoDocument, x))
				.ToList();

			// Removals run before additions. A removed wrapper is marked deleted, so held
			// references fail VerifyAccess even if a view with the same name is added again.
			foreach (var view in deletedViews)
			{
				views.Remove(view);
				view.MarkDeleted();
				_eventQueue.Invoke(ViewRemoved, this, new ViewRemovedEventArgs
				{
					View = view
				});
			}

			foreach (var view in createdViews)
			{
				views.Add(view);
				_eventQueue.Invoke(ViewAdded, this, new ViewAddedEventArgs
				{
					View = view
				});
			}
		}

		private RhinoView CreateView(RhinoDocument document, string name)
		{
			return _viewFactory.CreateView(document, name);
		}

		private void VerifyAccess(ICadDocument document)
		{
			GetVerifiedDoc(document);
		}

		private RhinoDoc GetVerifiedDoc(ICadDocument document)
		{
			var doc = (RhinoDocument)document;
			doc.VerifyAccess();
			return doc.Document;
		}

		/// <summary>
		/// The rename event goes through the same event queue as additions and removals, so they
		/// are delivered in order.
		/// </summary>
		public void FireRename(RhinoView view, string oldName)
		{
			_eventQueue.Invoke(ViewChanged, this, new ViewChangedEventArgs
			{
				View = view,
				OldName = oldName
			});
		}

		public bool TryGetView(ICadDocument document, string name, out ICadView view)
		{
			// This does not use the dispatcher, so the caller's thread must pass the document's
			// access check.
			VerifyAccess(document);
			var viewsOfDocument = _viewsOfOpenDocuments[document];
			// SingleOrDefault returns null when no view has the name and throws if two share it.
			view = viewsOfDocument.SingleOrDefault(v => v.Name == name);

			return view != null;
		}
	}
}
