using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Attributes;
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.UserInterface.Views;
using Eltador.Rhino.Plugin.UserInterface.Wpf;
using Eltador.Rhino.Plugin.UserSettings;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Helpers;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace Eltador.Rhino.Plugin.Views
{
    public partial class RhinoViews : IRhinoViews, ICadViews
    {
        private readonly ICadDispatcher _cadDispatcher;
        private readonly IRhinoViewFactory _viewFactory;
        private readonly NativeViewEditor _nativeViewEditor;
        private readonly ILogger _logger;
        private readonly List<RhinoView> _allViews = new List<RhinoView>();
        private RhinoDocument? _currentDocument;

        public RhinoViews(ICadDispatcher cadDispatcher, IRhinoDocuments documents,
            IRhinoViewFactory viewFactory, NativeViewEditor nativeViewEditor, ILogger logger)
        {
            _cadDispatcher = cadDispatcher;
            _viewFactory = viewFactory;
            _nativeViewEditor = nativeViewEditor;
            _logger = logger;
            documents.DocumentOpening += OnDocumentOpening;

            var currentDocument = documents.GetAllDocuments().SingleOrDefault();
            if (currentDocument != null)
            {
                OnDocumentOpening(this, new DocumentOpenedEventArgs{Document = currentDocument});
            }

            RhinoApp.Idle += OnIdle;
        }

        public bool SupportsApiViewEditing => true;

        public async Task<ICadView[]> GetAllViewsAsync(ICadDocument document)
        {
            return await _cadDispatcher.InvokeAsync(() =>
            {
                VerifyAccess(document);

                return _allViews.ToArray();
            });
        }

        public Task<bool> CanCreateViewAsync(ICadDocument document, ProjectionState projectionState)
        {
            return Task.FromResult(true);
        }

        public async Task CreateViewAsync(ViewportSnapshot viewportSnapshot, string viewName)
        {
            await _cadDispatcher.InvokeAsync(() =>
            {
                var document = GetVerifiedDoc(viewportSnapshot.Document);
                _nativeViewEditor.CreateView(document, viewName, viewportSnapshot.Camera);
                Update();
            });
        }

        public Task<ViewNameValidationResult> ValidateViewNameAsync(string name)
        {
            if (name.Length > RhinoView.MaxViewNameLength)
            {
                return Task.FromResult(new ViewNameValidationResult
                {
                    IsNameValid = false,
                    ErrorMessage = string.Format(Localization.ViewManagement.InvalidName_NameToLongError_Body, RhinoView.MaxViewNameLength)
                });
            }

            return Task.FromResult(new ViewNameValidationResult
            {
                IsNameValid = true,
            });
        }

        public event EventHandler<ViewAddedEventArgs>? ViewAdded;
        public event EventHandler<ViewRemovedEventArgs>? ViewRemoved;
        public event EventHandler<ViewChangedEventArgs>? ViewChanged;
        public event EventHandler<AsyncEventArgs>? OpenViewPanelRequested;

        private void OnDocumentOpening(object sender, DocumentOpenedEventArgs e)
        {
            var rhinoDocument = (RhinoDocument)e.Document;
            _currentDocument = rhinoDocument;
            _allViews.Clear();

            foreach (var rhinoView in rhinoDocument.Document.NamedViews)
            {
                _allViews.Add(CreateView(rhinoDocument, rhinoView.Name));
            }
        }

        private void OnIdle(object sender, EventArgs eventArgs)
        {
            try
            {
                if (RhinoDoc.ActiveDoc != null)
                {
                    if (RhinoDoc.ActiveDoc.Equals(_currentDocument?.Document))
                    {
                        Update();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e);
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

        private RhinoDoc? GetVerifiedDoc(ICadDocument document)
        {
            var rhinoDocument = (RhinoDocument)document;
            rhinoDocument.VerifyAccess();
            if (document != _currentDocument)
            {
                throw new DocumentInaccessibleException(document);
            }

            return rhinoDocument.Document;
        }

        public async Task FireRenameAsync(RhinoView view, string oldName)
        {
            await ViewChanged.InvokeAsync(this, new ViewChangedEventArgs{View = view, OldName = oldName});
        }

        public bool TryGetView(ICadDocument document, string name, out ICadView? view)
        {
            VerifyAccess(document);
            view = _allViews.SingleOrDefault(v => v.Name == name);

            return view != null;
        }
    }
}
