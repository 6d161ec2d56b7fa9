/*
 * Runs one live rendering session for a Rhino document. Initialize publishes a running state
 * through the shared CurrentRenderingStateProvider and subscribes to document-opening and
 * state-change events. It then builds an export session whose camera, world, sun and section-plane
 * diff events are forwarded to the live viewport. The export session is replaced whenever a
 * document opens or a full export is requested, and Close undoes the state changes and
 * subscriptions. Public async operations run their work through the CAD dispatcher before touching
 * Rhino objects or the export session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Assets;
using Eltador.Cad.Bim;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Materials;
using Eltador.Cad.Presentations.Differentiation;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.Assets;
using Eltador.Rhino.Plugin.Differentiation;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Logging;
using Eltador.Rhino.Plugin.Materials;
using Eltador.Rhino.Plugin.Views;
using Eltador.UnitConversion;
using Rhino;
using Rhino.DocObjects;
using Rhino.Render;
using Eltador.Localization;

namespace Eltador.Rhino.Plugin.Rendering;

public class RhinoRenderingSession : ICadRenderingSession
{
    private readonly ILiveViewport _liveViewport;
    private readonly IRhinoDocuments _documents;
    private readonly CurrentRenderingStateProvider _currentRenderingStateProvider;
    private readonly IExportSessionFactory _exportSessionFactory;
    private readonly ICadDispatcher _cadDispatcher;
    private readonly IRhinoViews _rhinoViews;

    /// <summary>
    /// Null before Initialize, after Close, and after a failed re-export, because
    /// InitializeExportSession clears it before building the next one; GetCurrentWorld,
    /// OverwriteMaterialAsync and the asset operations need it set.
    /// </summary>
    private IExportSession _activeExportSession;

    public RhinoRenderingSession(ILiveViewport liveViewport, IRhinoDocuments documents, CurrentRenderingStateProvider currentRenderingStateProvider, IExportSessionFactory exportSessionFactory, ICadDispatcher cadDispatcher, IRhinoViews rhinoViews)
    {
        _liveViewport = liveViewport;
        _documents = documents;
        _currentRenderingStateProvider = currentRenderingStateProvider;
        _exportSessionFactory = exportSessionFactory;
        _cadDispatcher = cadDispatcher;
        _rhinoViews = rhinoViews;
    }
    
    public void Initialize(RhinoDocument document)
    {
        // Copies the shared state with the running flags reset and this session registered; fields
        // not listed here, such as camera sync and requested live updates, keep their values.
        _currentRenderingStateProvider.CurrentState = _currentRenderingStateProvider.CurrentState with
        {
            IsRunning = true,
            IsCapturing = false,
            AreLiveUpdatesPossible = true,
            AreLiveUpdatesEnforced = false,
            RenderedDocument = document,
            LiveViewport = _liveViewport,
            Session = this
        };
        
        var currentState = _currentRenderingStateProvider.CurrentState;

        // The viewport is given the user's sync and live-update preferences from the state before
        // the first export.
        _liveViewport.SetCameraSyncState(currentState.IsCameraSyncEnabled);
        _liveViewport.SetAreLiveUpdatesRequested(currentState.AreLiveUpdatesRequested);

        // Subscriptions are made before the export so that, if it throws, the Close call below
        // detaches them again.
        _documents.DocumentOpening += OnDocumentOpening;
        _currentRenderingStateProvider.CurrentStateChanged += OnCurrentRenderingStateChanged;

        try
        {
            InitializeExportSession(document);
        }
        catch
        {
            // Close resets the shared state and removes both handlers before the exception reaches
            // the caller.
            Close();
            throw;
        }
    }

    private void InitializeExportSession(RhinoDocument document)
    {
        // The previous session is disposed and unbound first, so only one export session at a time
        // feeds the viewport.
        CloseActiveExportSession();

        var exportSession = _exportSessionFactory.Create(document);

        try
        {
            // StartExport is always paired with FinishExport in the finally block, even when
            // initialization throws.
            var progress = _liveViewport.StartExport();
            var viewport = document.Document.Views.ActiveView.ActiveViewport;
            exportSession.Initialize(progress);
            
            // Falls back to a context from the document when no view matches the active viewport's
            // name.
            var viewportContext = _rhinoViews.TryGetView(document, viewport.Name, out var view) 
                ? ViewportContext.CreateFromView(view) 
                : ViewportContext.CreateFromDocument(document);
            
            _liveViewport.InitializeContext(viewportContext, exportSession.ViewContent, isNewWorld: true);

            // Events are bound and the field assigned only after the viewport context is set, so
            // _activeExportSession refers only to a fully initialized session.
            AddEventBindings(exportSession);
            
            _activeExportSession = exportSession;
        }
        catch (Exception)
        {
            // On failure the new session is disposed and unbound; the field stays null because the
            // old session was already closed above.
            RemoveEventBindings(exportSession);
            throw;
        }
        finally
        {
            _liveViewport.FinishExport();
        }
    }

    public void Close()
    {
        // Clears the document, viewport and session from the shared state while leaving user
        // preferences untouched.
        _currentRenderingStateProvider.CurrentState = _currentRenderingStateProvider.CurrentState with
        {
            IsRunning = false,
            IsCapturing = false,
            AreLiveUpdatesPossible = true,
            AreLiveUpdatesEnforced = false,
            RenderedDocument = null,
            LiveViewport = null,
            Session = null
        };
        
        CloseActiveExportSession();

        _documents.DocumentOpening -= OnDocumentOpening;
        _currentRenderingStateProvider.CurrentStateChanged -= OnCurrentRenderingStateChanged;
    }

    public Eltador.Cad.ExportedWorld.ExportedWorld GetCurrentWorld()
    {
        return _activeExportSession.ViewContent.World;
    }

    public Task ExecuteFullExportOnActiveDocumentAsync()
    {
        // The cast assumes the active document is a RhinoDocument; the previous export session is
        // closed inside InitializeExportSession.
        return _cadDispatcher.InvokeAsync(() => InitializeExportSession((RhinoDocument) _documents.ActiveDocument));
    }

    public async Task SelectViewAsync(ICadView view)
    {
        await _cadDispatcher.InvokeAsync(() =>
        {
            // The cast requires the view to be a RhinoView; access is verified on the dispatcher
            // thread before reading the camera.
            var rhinoView = (RhinoView) view;
            rhinoView.VerifyAccess();

            var camera = rhinoView.GetCamera();
            // A fresh ViewContent carrying only the camera, passed with isNewWorld set.
            var newViewContent = new ViewContent
            {
                Camera = camera
            };

            _liveViewport.InitializeContext(ViewportContext.CreateFromView(view), newViewContent, isNewWorld: true);
        });
    }

    public Task SetReportedViewAsync(ICadView view)
    {
        // Completes immediately without doing anything.
        return Task.FromResult(0);
    }

    public async Task SetCaptureStateAsync(bool isCapturing)
    {
        await _cadDispatcher.InvokeAsync(() =>
        {
            _currentRenderingStateProvider.CurrentState = _currentRenderingStateProvider.CurrentState with
            {
                IsCapturing = isCapturing
            };
        });
    }

    public async Task SetLiveUpdatesRestrictionAsync(LiveUpdatesRestriction liveUpdatesRestriction)
    {
        await _cadDispatcher.InvokeAsync(() =>
        {
            // Deactivated sets neither possible nor enforced, Enforced sets not possible but
            // enforced, and Allowed sets possible but not enforced; any other value throws
            // ArgumentOutOfRangeException.
            _currentRenderingStateProvider.CurrentState =
                liveUpdatesRestriction switch
                {
                    LiveUpdatesRestriction.Deactivated => _currentRenderingStateProvider.CurrentState 
                        with {AreLiveUpdatesPossible = false, AreLiveUpdatesEnforced = false},
                    LiveUpdatesRestriction.Enforced => _currentRenderingStateProvider.CurrentState 
                        with {AreLiveUpdatesPossible = false, AreLiveUpdatesEnforced = true},
                    LiveUpdatesRestriction.Allowed => _currentRenderingStateProvider.CurrentState 
                        with {AreLiveUpdatesPossible = true, AreLiveUpdatesEnforced = false},
                    _ => throw new ArgumentOutOfRangeException(nameof(liveUpdatesRestriction), liveUpdatesRestriction, null)
                };
        });
    }

    public Task OverwriteMaterialAsync(ICadMaterial material, Eltador.Cad.Materials.Material data)
    {
        return _cadDispatcher.InvokeAsync(() =>
        {
            var rhinoMaterial = (IRhinoMaterial) material;
            
            rhinoMaterial.VerifyAccess();

            // After the export session swaps the material, the whole current world is pushed to
            // the viewport.
            _activeExportSession.ReplaceMaterial(rhinoMaterial, data);

            _liveViewport.SetWorld(_activeExportSession.ViewContent.World);
        });
    }

    public Task<AssetOperationResult[]> ExecuteAssetOperationsAsync(IProgress<int> progress, params ICadAssetOperation[] operations)
    {
        return _cadDispatcher.InvokeAsync(() =>
        {
            // Operations act on the document being rendered, which need not be the active
            // document.
            var currentDocument = (RhinoDocument) _currentRenderingStateProvider.CurrentState.RenderedDocument;
            currentDocument.VerifyAccess();
            var document = currentDocument.Document;

            var modificator = new AssetModificator(document, progress);
            
            // Validation runs before the operations are added and before the undo record is
            // opened.
            modificator.ValidateTransformations(operations);
            modificator.AddOperations(operations);

            var undoRecord = document.BeginUndoRecord(Eltador.Localization.Assets.Modification_ModifyAssets_Title);

            try
            {
                AssetOperationResult[] results;

                // All diffs produced by the operations are collected in one aggregation context,
                // which is closed before the world is sent to the viewport.
                using (_activeExportSession.OpenDiffAggregationContext())
                {
                    var errors = modificator.Execute();
                    // Errors come back keyed by operation index and are turned into one result per
                    // operation.
                    results = GenerateOperationResults(errors, operations.Length);
                }

                _liveViewport.SetWorld(_activeExportSession.ViewContent.World);
                return results;
            }
            finally
            {
                // The undo record is closed and the views redrawn even if executing the operations
                // throws.
                document.EndUndoRecord(undoRecord);
                document.Views.Redraw();
            }
        });
    }

    public Task<IBimElement[]> GetAllBimElementsAsync()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Index i gets Success with no error entry, the single exception when it has one, and an
    /// AggregateException when it has several; e.g. three operations with errors {1: [e1, e2]} give
    /// [Success, Aggregate(e1, e2), Success]. Keys outside 0..numberOfOperations-1 are ignored.
    /// </summary>
    private AssetOperationResult[] GenerateOperationResults(Dictionary<int, List<Exception>> errors, int numberOfOperations)
    {
        var results = new AssetOperationResult[numberOfOperations];

        for (int i = 0; i < results.Length; i++)
        {
            if (errors.TryGetValue(i, out var exceptions))
            {
                if (exceptions.Count == 1)
                {
                    results[i] = AssetOperationResult.Exception(exceptions[0]);
                }
                else
                {
                    results[i] = AssetOperationResult.Exception(new AggregateException(exceptions));
                }
            }
            else
            {
                results[i] = AssetOperationResult.Success;
            }
        }

        return results;
    }

    private void AddEventBindings(IExportSession exportSession)
    {
        exportSession.CameraDiffUpdate += OnCameraDiffUpdate;
        exportSession.ExportedWorldDiffUpdate += OnExportedWorldDiffUpdate;
        exportSession.SunPositionDiffUpdate += OnSunPositionDiffUpdate;
        exportSession.SectionPlaneDiffUpdate += OnSectionPlaneDiffUpdate;
    }

    private void CloseActiveExportSession()
    {
        RemoveEventBindings(_activeExportSession);
        _activeExportSession = null;
    }

    /// <summary>
    /// A null session is ignored, which lets CloseActiveExportSession run when no session exists;
    /// the session is disposed before its handlers are detached.
    /// </summary>
    private void RemoveEventBindings(IExportSession exportSession)
    {
        if (exportSession == null)
        {
            return;
        }

        exportSession.Dispose();

        exportSession.CameraDiffUpdate -= OnCameraDiffUpdate;
        exportSession.ExportedWorldDiffUpdate -= OnExportedWorldDiffUpdate;
        exportSession.SunPositionDiffUpdate -= OnSunPositionDiffUpdate;
        exportSession.SectionPlaneDiffUpdate -= OnSectionPlaneDiffUpdate;
    }

    private void OnDocumentOpening(object sender, DocumentOpenedEventArgs args)
    {
        // The newly opened document becomes the rendered document and is exported from scratch.
        var document = (RhinoDocument) args.Document;

        _currentRenderingStateProvider.CurrentState =
            _currentRenderingStateProvider.CurrentState with
            {
                RenderedDocument = document,
            };

        InitializeExportSession(document);
    }

    private void OnSectionPlaneDiffUpdate(object sender, SectionPlane sectionPlane)
    {
        // Section planes are forwarded only while live updates are enabled; when they turn back
        // on, HandleClippingPlanes sends the latest plane.
        if (_currentRenderingStateProvider.CurrentState.AreLiveUpdatesEnabled)
        {
            _liveViewport.SetSectionPlane(sectionPlane);
        }
    }

    private void OnSunPositionDiffUpdate(object sender, SunPosition sunPosition)
    {
        // Sun and world updates are forwarded unconditionally, unlike camera and section-plane
        // updates.
        _liveViewport.SetSunPosition(sunPosition);
    }

    private void OnExportedWorldDiffUpdate(object sender, Eltador.Cad.ExportedWorld.ExportedWorld exportedWorld)
    {
        _liveViewport.SetWorld(exportedWorld);
    }

    private void OnCameraDiffUpdate(object sender, Camera camera)
    {
        // Camera updates are dropped while sync is off; re-enabling sync pushes the current camera
        // in HandleCameraSync.
        if (_currentRenderingStateProvider.CurrentState.IsCameraSyncEnabled)
        {
            _liveViewport.SetCamera(camera);
        }
    }

    private void OnCurrentRenderingStateChanged(object sender, RenderingStateChangedEventArgs e)
    {
        // Ignores states where no session is running, such as the one Close publishes.
        if (!e.NewState.IsRunning)
        {
            return;
        }

        // Ignores state changes that belong to a different document than the one this session
        // exports.
        if (_activeExportSession.Document != e.NewState.RenderedDocument)
        {
            return;
        }
        
        HandleClippingPlanes();
        HandleCameraSync();
        return;

        void HandleClippingPlanes()
        {
            // Only the switch from disabled to enabled resends the section plane, catching up on
            // updates skipped while live updates were off.
            bool areLiveUpdatesChanged = !e.OldState.AreLiveUpdatesEnabled && e.NewState.AreLiveUpdatesEnabled;

            if (!areLiveUpdatesChanged)
            {
                return;
            }
            
            _liveViewport.SetSectionPlane(_activeExportSession.ViewContent.SectionPlane);
        }

        void HandleCameraSync()
        {
            // The viewport's sync flag is changed only on a real transition, and enabling it also
            // sends the session's current camera.
            if (e.OldState.IsCameraSyncEnabled == e.NewState.IsCameraSyncEnabled)
            {
                return;
            }

            _liveViewport.SetCameraSyncState(e.NewState.IsCameraSyncEnabled);

            if (e.NewState.IsCameraSyncEnabled)
            {
                _liveViewport.SetCamera(_activeExportSession.ViewContent.Camera);
            }
        }
    }
}
