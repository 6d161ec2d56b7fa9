using System;
using System.Linq;
using Rhino;
using Rhino.Display;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Rendering;
using Eltador.Cad.Views;
using Rhino.DocObjects;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Rendering;

namespace Eltador.Rhino.Plugin.Views
{
    public class RhinoView : ICadView
    {
        public const int MaxViewNameLength = 30000;

        private readonly RhinoDocument _document;
        private readonly ICadDispatcher _dispatcher;
        private readonly RhinoCameraParser _cameraParser;
        private readonly RhinoViews _views;
        private readonly NativeViewEditor _viewEditor;
        private readonly CurrentRenderingStateProvider _renderingStateProvider;
        private bool _isDeleted;

        public RhinoView(RhinoDocument document, string name, ICadDispatcher dispatcher, RhinoCameraParser cameraParser,
            RhinoViews views, NativeViewEditor viewEditor, CurrentRenderingStateProvider renderingStateProvider)
        {
            _document = document;
            Name = name;
            _dispatcher = dispatcher;
            _cameraParser = cameraParser;
            _views = views;
            _viewEditor = viewEditor;
            _renderingStateProvider = renderingStateProvider;
        }

        public ICadDocument Document => _document;

        public string Name { get; private set; }

        public async Task<ViewProperty[]> GetLockedPropertiesAsync()
        {
            return await _dispatcher.InvokeAsync(() =>
            {
                VerifyAccess();
                return Array.Empty<ViewProperty>();
            });
        }

        public async Task<(ViewProperty, ViewPropertySetResult)[]> SetAsync(ViewProperties viewProperties)
        {
            var (wasRenamed, oldName, setResults) = await _dispatcher.InvokeAsync(() =>
            {
                VerifyAccess();
                var oldName = Name;
                var newName = viewProperties.Name;
                var propertyResults = _viewEditor.ModifyView(_document.Document, GetViewIndex(),
                    newName, viewProperties.Camera, viewProperties.SunPosition);
                var nameModified = propertyResults.Contains((ViewProperty.Name, ViewPropertySetResult.SetOk));
                if (nameModified)
                {
                    // Setting this here allows us to clear locks with the previous name correctly
                    Name = newName;
                }
                return (nameModified, oldName, propertyResults);
            });

            if (wasRenamed)
            {
                await _views.FireRenameAsync(this, oldName);
            }

            return setResults;
        }

        public async Task<Camera> GetCameraAsync()
        {
            return await _dispatcher.InvokeAsync(() =>
            {
                VerifyAccess();
                return GetCamera();
            });
        }

        public Camera GetCamera()
        {
            return _cameraParser.GetCamera(GetViewInfo().Viewport, _document.Document.ModelUnitSystem);
        }

        public async Task<SunPosition?> GetSunPositionAsync()
        {
            return await _dispatcher.InvokeAsync<SunPosition?>(() =>
            {
                VerifyAccess();
                return null;
            });
        }

        public async Task<SectionPlane> GetSectionPlaneAsync()
        {
            return await _dispatcher.InvokeAsync<SectionPlane>(() =>
            {
                VerifyAccess();
                return null;
            });
        }

        public async Task<ExportedWorld> ExportWorldAsync(IExportProgress exportProgress)
        {
            return await _dispatcher.InvokeAsync(() =>
            {
                VerifyAccess();
                return _renderingStateProvider.CurrentState.Session.GetCurrentWorld();
            });
        }

        public void VerifyAccess()
        {
            _document.VerifyAccess();
            if (_isDeleted)
            {
                throw new ObjectInvalidException(this);
            }

            if (GetViewIndex() < 0)
            {
                throw new ObjectInvalidException(this);
            }
        }

        private int GetViewIndex()
        {
            var viewIndex = _document.Document.NamedViews.FindByName(Name);
            return viewIndex;
        }

        private ViewInfo GetViewInfo()
        {
            var viewIndex = GetViewIndex();
            var viewInfo = _document.Document.NamedViews[viewIndex];
            return viewInfo;
        }

        public void MarkDeleted()
        {
            _isDeleted = true;
        }
    }
}
