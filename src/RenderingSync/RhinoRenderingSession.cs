/*
 * Keeps one live viewport in step with one exported document for as long as the link is open.
 * Initialize records this session in the shared rendering state, subscribes to document closing
 * and state changes, and builds an export session. The export session's diff events (camera,
 * world, sun, section planes, view) are forwarded to the viewport, some only when camera sync or
 * live updates are on. Only one export session is active at a time, and building a new one first
 * disposes and unhooks the old one. Public operations run their work through the dispatcher, most
 * of them together with the viewport's event queue. Close undoes what Initialize set up.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.Cad.Bim;
using Eltador.Cad.Documents;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.Assets;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Materials;
using Eltador.Rhino.Plugin.Views;
using Eltador.Threading;
using Eltador.WorldExport;
using Rhino;

namespace Eltador.Rhino.Plugin.RenderingSync;

public class RhinoRenderingSession : IRhinoRenderingSession
{
    private readonly ISynchronizedLiveViewport _liveViewport;
    private readonly IRhinoDocuments _documents;
    private readonly CurrentRenderingStateProvider _currentRenderingStateProvider;
    private readonly IExportSessionFactory _exportSessionFactory;
    private readonly IAssetDefinitionCache _assetDefinitionCache;
    private readonly ICadDispatcher _dispatcher;
    private readonly IWorldGraphDebugger _worldGraphDebugger;

    /// <summary>
    /// Null before Initialize, after Close, and after a failed export. CurrentWorld, WorldContext,
    /// OpenDiffAggregationContext and the event handlers read it without a null check, so they need
    /// a live session.
    /// </summary>
    internal IExportSession ActiveExportSession { get; private set; }

    public RhinoRenderingSession(
        ISynchronizedLiveViewport liveViewport,
        IRhinoDocuments documents,
        CurrentRenderingStateProvider currentRenderingStateProvider,
        IExportSessionFactory exportSessionFactory,
        IAssetDefinitionCache assetDefinitionCache,
        ICadDispatcher dispatcher,
        IWorldGraphDebugger worldGraphDebugger)
    {
        _liveViewport = liveViewport;
        _documents = documents;
        _currentRenderingStateProvider = currentRenderingStateProvider;
        _exportSessionFactory = exportSessionFactory;
        _assetDefinitionCache = assetDefinitionCache;
        _dispatcher = dispatcher;
        _worldGraphDebugger = worldGraphDebugger;
    }

    public void Initialize(RhinoDocument document, ExportTarget exportTarget)
    {
        // The state changes here before this class subscribes to CurrentStateChanged, so
        // OnCurrentRenderingStateChanged does not see this change. The with-expression keeps every
        // field not listed, including the user's camera sync and live update choices.
        _currentRenderingStateProvider.CurrentState = _currentRenderingStateProvider.CurrentState with
        {
            ExportTarget = exportTarget,
            AreLiveUpdatesPossible = true,
            AreLiveUpdatesEnforced = false,
            RenderedDocument = document,
            LiveViewport = _liveViewport,
            Session = this,
        };
        var currentState = _currentRenderingStateProvider.CurrentState;
        // The toggles kept from the earlier state are pushed to the new viewport, so it starts
        // with the user's current choices.
        _liveViewport.SetCameraSyncState(currentState.IsCameraSyncEnabled);
        _liveViewport.SetAreLiveUpdatesRequested(currentState.AreLiveUpdatesRequested);

        _documents.DocumentClosing += OnDocumentClosing;
        _currentRenderingStateProvider.CurrentStateChanged += OnCurrentRenderingStateChanged;

        // Runs last, after both subscriptions exist, so state changes made during the export are
        // already handled.
        InitializeExportSession(document);
    }

    private void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
    {
        // Closing any other document is ignored. Only the document this session exported ends the
        // export session, while the subscriptions stay in place.
        if (ActiveExportSession != null && ActiveExportSession.Document == e.Document)
        {
            CloseActiveExportSession();
        }
    }

    private void InitializeExportSession(RhinoDocument document, RhinoView? rhinoView = null)
    {
        // Disposes and unhooks any earlier export session first, so its diff events can no longer
        // reach the viewport once the new world is sent.
        CloseActiveExportSession();
        var exportSession = _exportSessionFactory.Create(document);
        // The progress scope from StartExport is always ended by FinishExport in the finally
        // block, whether the export succeeds or throws.
        using (var exportProgress = _liveViewport.StartExport())
        {
            try
            {
                exportSession.Initialize(exportProgress, rhinoView);
                _worldGraphDebugger.DumpCurrentWorldGraph(exportSession.ViewContent.World, document.Name);
                _liveViewport.InitializeContext(exportSession.ViewportContext, exportSession.ViewContent, true);

                AddEventBindings(exportSession);

                // Set only after every step has succeeded. On failure the earlier session is
                // already closed and the new one is disposed, so ActiveExportSession is left null
                // and the exception goes to the caller.
                ActiveExportSession = exportSession;
            }
            catch
            {
                RemoveEventBindings(exportSession);
                throw;
            }
            finally
            {
                _liveViewport.FinishExport();
            }
        }
    }

    public void Close()
    {
        // The state is reset while this class is still subscribed to CurrentStateChanged. Only
        // after that is the export session closed and both subscriptions removed.
        _currentRenderingStateProvider.CurrentState = _currentRenderingStateProvider.CurrentState with
        {
            ExportTarget = default,
            AreLiveUpdatesPossible = true,
            AreLiveUpdatesEnforced = false,
            RenderedDocument = null,
            LiveViewport = null,
            Session = null,
        };

        CloseActiveExportSession();

        _documents.DocumentClosing -= OnDocumentClosing;
        _currentRenderingStateProvider.CurrentStateChanged -= OnCurrentRenderingStateChanged;
    }

    public IDisposable OpenDiffAggregationContext()
    {
        return ActiveExportSession.OpenDiffAggregationContext();
    }

    /// <summary>
    /// Works when no session is active, because RemoveEventBindings ignores null.
    /// </summary>
    private void CloseActiveExportSession()
    {
        RemoveEventBindings(ActiveExportSession);
        ActiveExportSession = null;
    }

    private void AddEventBindings(IExportSession exportSession)
    {
        exportSession.CameraDiffUpdate += OnCameraDiffUpdate;
        exportSession.ExportedWorldDiffUpdate += OnExportedWorldDiffUpdate;
        exportSession.SunPositionDiffUpdate += OnSunPositionDiffUpdate;
        exportSession.GlobalSectionPlaneDiffUpdate += OnGlobalSectionPlaneDiffUpdate;
        exportSession.ViewDiffUpdate += OnViewDiffUpdate;
    }

    /// <summary>
    /// Also disposes the export session, so unhooking here always ends that session as well.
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
        exportSession.GlobalSectionPlaneDiffUpdate -= OnGlobalSectionPlaneDiffUpdate;
        exportSession.ViewDiffUpdate -= OnViewDiffUpdate;
    }

    /// <summary>
    /// A view change re-sends the whole viewport context and view content, but only under camera
    /// sync. Without it the live viewport keeps its own view.
    /// </summary>
    private void OnViewDiffUpdate(object sender, EventArgs e)
    {
        if (_currentRenderingStateProvider.CurrentState.IsCameraSyncEnabled)
        {
            var viewportContext = ActiveExportSession.ViewportContext;
            var viewContent = ActiveExportSession.ViewContent;
            _liveViewport.InitializeContext(viewportContext, viewContent, true);
        }
    }

    /// <summary>
    /// Planes that arrive while live updates are off are dropped. The current planes are sent again
    /// when live updates turn on, in HandleClippingPlanes.
    /// </summary>
    private void OnGlobalSectionPlaneDiffUpdate(object sender, GlobalSectionPlanes globalSectionPlanes)
    {
        if (_currentRenderingStateProvider.CurrentState.AreLiveUpdatesEnabled)
        {
            _liveViewport.SetGlobalSectionPlanes(globalSectionPlanes);
        }
    }

    /// <summary>
    /// Sun and world diffs are always forwarded, whatever the camera sync or live update flags say.
    /// </summary>
    private void OnSunPositionDiffUpdate(object? sender, SunPosition sunPosition)
    {
        _liveViewport.SetSunPosition(sunPosition);
    }

    private void OnExportedWorldDiffUpdate(object sender, IFlatWorldHandle exportedWorld)
    {
        _liveViewport.SetWorld(exportedWorld);
    }

    private void OnCameraDiffUpdate(object sender, Camera camera)
    {
        if (_currentRenderingStateProvider.CurrentState.IsCameraSyncEnabled)
        {
            _liveViewport.SetCamera(camera);
        }
    }

    /// <summary>
    /// Reacts to transitions of the shared state, and only while running and only for the document
    /// whose export session is active.
    /// </summary>
    private void OnCurrentRenderingStateChanged(object sender, RenderingStateChangedEventArgs e)
    {
        if (e.NewState.IsRunning is false)
        {
            // synchronization runs not started 
            return;
        }
        
        if (ActiveExportSession == null || ActiveExportSession.Document != e.NewState.RenderedDocument)
        {
            // Different document in the renderer
            return;
        }

        HandleClippingPlanes();
        HandleCameraSync();

        void HandleClippingPlanes()
        {
            // Only the off-to-on change counts. Turning live updates off leaves the viewport's
            // planes as they are.
            bool isClippingStateChanged = e.OldState.AreLiveUpdatesEnabled is false && e.NewState.AreLiveUpdatesEnabled;
            if (isClippingStateChanged is false)
            {
                return;
            }
            
            _liveViewport.SetGlobalSectionPlanes(ActiveExportSession.ViewContent.GlobalSectionPlanes);
        }

        void HandleCameraSync()
        {
            // When camera sync turns on, the current camera is pushed at once. Otherwise the
            // viewport would wait for the next camera diff to catch up.
            if (e.OldState.IsCameraSyncEnabled == e.NewState.IsCameraSyncEnabled)
            {
                // Same camera sync state, do nothing            
                return;
            }
     
            _liveViewport.SetCameraSyncState(e.NewState.IsCameraSyncEnabled);
            if (e.NewState.IsCameraSyncEnabled)
            {
                _liveViewport.SetCamera(ActiveExportSession.ViewContent.Camera);
            }
        }
    }

    public IFlatWorldHandle CurrentWorld => ActiveExportSession.ViewContent.World;

    public FlatWorldContext WorldContext => ActiveExportSession.WorldContext;

    public async Task StopLiveSyncAsync()
    {
        // Close runs on the dispatcher, so state changes and unsubscribing happen there too.
        await _dispatcher.InvokeAsync(Close, DispatchSource.Logic);
    }

    public async Task ExportViewportAsync()
    {
        await _dispatcher.InvokeAndFlushAsync(
            _liveViewport.EventQueue,
            () =>
        {
            // The active document is always exported again, even when it is already the rendered
            // one. RenderedDocument is only rewritten when it differs.
            var activeDocument = _documents.ActiveDocument;

            InitializeExportSession(activeDocument);
            
            if (!_currentRenderingStateProvider.CurrentState.RenderedDocument.Equals(activeDocument))
            {
                _currentRenderingStateProvider.CurrentState = _currentRenderingStateProvider.CurrentState with
                {
                    RenderedDocument = activeDocument,
                };
            }
        }, DispatchSource.Logic);
    }

    public async Task ExportDocumentAsync(ICadDocument document)
    {
        await ExportDocumentAndViewAsync(document);
    }

    public async Task ExportViewAsync(ICadView view)
    {
        await ExportDocumentAndViewAsync(view.Document, view);
    }

    public async Task SetExportTargetAsync(ExportTarget exportTarget)
    {
        await _dispatcher.InvokeAndFlushAsync(
            _liveViewport.EventQueue,
            SetExportTarget,
            DispatchSource.Logic);
        return;

        void SetExportTarget()
        {
            _currentRenderingStateProvider.CurrentState = _currentRenderingStateProvider.CurrentState with
            {
                ExportTarget = exportTarget,
            };
        }
    }

    /// <summary>
    /// Order: open an aggregation context, restore the named view on the dispatcher, wait for Rhino
    /// to go idle, record the reported view and document index, close the context, then switch
    /// documents. The finally block disposes the context again on the dispatcher, so it is closed
    /// even when a step throws.
    /// </summary>
    private async Task ExportDocumentAndViewAsync(ICadDocument document, ICadView? view = null)
    {
        // Completed by the first Rhino Idle event after the view restore. The wait then happens
        // outside the dispatcher call instead of blocking it.
        var waitOnIdleEvent = new TaskCompletionSource<bool>();

        var aggregationContext = ActiveExportSession.OpenDiffAggregationContext();
        try
        {
            // we need to run everything on the UI-Thread
            await _dispatcher.InvokeAsync(
                () =>
            {
                var rhinoDocument = (RhinoDocument)document;
                rhinoDocument.VerifyAccess();

                // On macOS the document is activated explicitly before its named view is restored.
                if (EnvironmentSettings.IsMacOs)
                {
                    _documents.ActivateDocument(rhinoDocument);
                }

                RestoreNamedView(view, rhinoDocument);

                // This need to be rhino idle since the rhino idle event does not wait for the viewport to be idle
                RhinoApp.Idle += RhinoApp_Idle;
                return;

                void RhinoApp_Idle(object sender, EventArgs e)
                {
                    // The handler removes itself, so it completes the task only once.
                    waitOnIdleEvent.SetResult(true);
                    RhinoApp.Idle -= RhinoApp_Idle;
                }
            }, DispatchSource.Logic);

            // as this might take longer we need to wait for it separately
            await waitOnIdleEvent.Task;

            await _dispatcher.InvokeAndFlushAsync(
                _liveViewport.EventQueue,
                () =>
            {
                RhinoView? rhinoView = null;
                if (view != null)
                {
                    rhinoView = (RhinoView)view;
                    rhinoView.VerifyAccess();
                }

                var rhinoDocument = (RhinoDocument)document;
                // When no view is given, the document's active view is stored as the reported
                // view.
                int newDocumentIndex = _documents.GetDocumentIndex(rhinoDocument);
                
                _currentRenderingStateProvider.CurrentState = _currentRenderingStateProvider.CurrentState with
                {
                    ReportedView = view ?? rhinoDocument.Views.ActiveView,
                    CurrentDocumentIndex = newDocumentIndex
                };

                // The aggregation context is closed before the switch, so collected diffs are
                // released before the viewport context is set up again.
                aggregationContext.Dispose();
                SwitchToDocumentAndView(rhinoDocument, rhinoView);
            }, DispatchSource.Logic);
        }
        finally
        {
            await _dispatcher.InvokeAsync(
                aggregationContext.Dispose, DispatchSource.Logic);
        }
    }

    /// <summary>
    /// Does nothing without a view or when camera sync is off. Otherwise the named view is restored
    /// into the active viewport of the target document.
    /// </summary>
    private void RestoreNamedView(ICadView? view, RhinoDocument rhinoDocument)
    {
        if (view == null)
        {
            return;
        }

        var viewToRestore = (RhinoView)view;
        viewToRestore.VerifyAccess();
        
        if (_currentRenderingStateProvider.CurrentState.IsCameraSyncEnabled)
        {
            rhinoDocument.Document.NamedViews.Restore(
                viewToRestore.GetViewIndex(),
                rhinoDocument.Document.Views.ActiveView.ActiveViewport);
        }
    }

    /// <summary>
    /// For the document already rendered, only the viewport context is sent again from the current
    /// export session. Any other document gets a full export with the chosen view and becomes
    /// RenderedDocument.
    /// </summary>
    private void SwitchToDocumentAndView(RhinoDocument rhinoDocument, RhinoView? rhinoView = null)
    {
        if (Equals(_currentRenderingStateProvider.CurrentState.RenderedDocument, rhinoDocument))
        {
            // only initialize view context, since we are already in the correct document
            _liveViewport.InitializeContext(ActiveExportSession.ViewportContext, ActiveExportSession.ViewContent, true);
        }
        else
        {
            InitializeExportSession(rhinoDocument, rhinoView);
            _currentRenderingStateProvider.CurrentState = _currentRenderingStateProvider.CurrentState with
            {
                RenderedDocument = rhinoDocument,
            };
        }
    }

    public Task SetReportedViewAsync(ICadView view)
    {
        return Task.CompletedTask;
    }

    public Task SetCaptureStateAsync(CaptureState captureState)
    {
        // Do nothing since we dont know if there are any capture states in rhino
        return Task.CompletedTask;
    }

    public async Task SetLiveUpdatesRestrictionAsync(LiveUpdatesRestriction liveUpdatesRestriction)
    {
        await _dispatcher.InvokeAsync(() =>
        {
            // Mapping: None gives possible and not enforced; Disabled gives not possible and not
            // enforced; Enabled gives not possible and enforced. Any other value throws.
            _currentRenderingStateProvider.CurrentState = liveUpdatesRestriction switch
            {
                LiveUpdatesRestriction.None => _currentRenderingStateProvider.CurrentState with
                {
                    AreLiveUpdatesPossible = true,
                    AreLiveUpdatesEnforced = false,
                },
                LiveUpdatesRestriction.Disabled => _currentRenderingStateProvider.CurrentState with
                {
                    AreLiveUpdatesPossible = false,
                    AreLiveUpdatesEnforced = false,
                },
                LiveUpdatesRestriction.Enabled => _currentRenderingStateProvider.CurrentState with
                {
                    AreLiveUpdatesPossible = false,
                    AreLiveUpdatesEnforced = true,
                },
                _ => throw new ArgumentOutOfRangeException(nameof(liveUpdatesRestriction), liveUpdatesRestriction,
                    null),
            };
        }, DispatchSource.Logic);
    }

    public async Task OverwriteMaterialAsync(ICadMaterial material, Material data)
    {
        // Use logic priority to prevent pending viewport update with old world
        // and following world update using the altered world
        await _dispatcher.InvokeAndFlushAsync(
            _liveViewport.EventQueue,
            () =>
        {
            var rhinoMaterial = (IRhinoMaterial)material;
            rhinoMaterial.VerifyAccess();

            // Throws DocumentNotRenderedException when the material belongs to a document other
            // than the exported one, or when no export session exists.
            VerifyIfDocumentIsRendered(material.Document);

            ActiveExportSession.ReplaceMaterial(rhinoMaterial, data);

            // After the replacement the whole world is sent, not only a diff.
            _liveViewport.SetWorld(ActiveExportSession.ViewContent.World);
        }, DispatchSource.Logic);
    }

    private void VerifyIfDocumentIsRendered(ICadDocument document)
    {
        if (ActiveExportSession == null || ActiveExportSession.Document != document)
        {
            throw new DocumentNotRenderedException(document);
        }
    }

    /// <summary>
    /// Works on the currently rendered document, using the WorldContext of the session stored in
    /// the state. All operations are validated before any are queued, then run as one Rhino undo
    /// record. Undo and redo redraw the document's views. The result has one entry per operation,
    /// in the same order.
    /// </summary>
    public async Task<AssetOperationResult[]> ExecuteAssetOperationsAsync(
        IProgress<int> progress,
        params ICadAssetOperation[] operations)
    {
        // Use logic priority to prevent pending viewport update with old world
        // and following world update using the altered world
        return await _dispatcher.InvokeAndFlushAsync(
            _liveViewport.EventQueue,
            () =>
        {
            var currentState = _currentRenderingStateProvider.CurrentState;
            var rhinoDocument = (RhinoDocument)currentState.RenderedDocument;
            rhinoDocument.VerifyAccess();

            var document = rhinoDocument.Document;
            var assetModificator = new AssetModificator(document, _assetDefinitionCache, progress, currentState.Session.WorldContext);
            assetModificator.ValidateTransformations(operations);
            assetModificator.AddOperations(operations);

            var transactionName = Eltador.Localization.Assets.Modification_ModifyAssets_Title;

            return RhinoUndo.ExecuteWithUndo(
                document: document,
                name: transactionName,
                action: () => ChangeWorld(assetModificator, operations),
                onClosing: null,
                onUndoRedo: () =>
                {
                    document.Views.Redraw();
                });
        }, DispatchSource.Logic);
    }

    /// <summary>
    /// The edits run inside an aggregation context. The whole world is sent only after that context
    /// is closed.
    /// </summary>
    private AssetOperationResult[] ChangeWorld(AssetModificator assetModificator, ICadAssetOperation[] operations)
    {
        AssetOperationResult[] result;
        using (ActiveExportSession.OpenDiffAggregationContext())
        {
            var errorsByIndex = assetModificator.Execute();
            result = GenerateOperationResults(errorsByIndex, operations.Length);
        }

        _liveViewport.SetWorld(ActiveExportSession.ViewContent.World);
        return result;
    }

    /// <summary>
    /// Always throws.
    /// </summary>
    public Task<IBimElement[]> GetAllBimElementsAsync()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Errors are keyed by operation index. For example, with 3 operations and errors {1: [e1], 2:
    /// [e2, e3]}, the result is [Success, Exception(e1), Exception(AggregateException(e2, e3))].
    /// Keys at or beyond the operation count are ignored. An entry with an empty list becomes an
    /// AggregateException with no inner exceptions.
    /// </summary>
    private AssetOperationResult[] GenerateOperationResults(
        Dictionary<int, List<Exception>> errors,
        int numberOfOperations)
    {
        AssetOperationResult[] result = new AssetOperationResult[numberOfOperations];
        for (int i = 0; i < result.Length; i++)
        {
            if (errors.TryGetValue(i, out var operationErrors))
            {
                if (operationErrors.Count == 1)
                {
                    result[i] = AssetOperationResult.Exception(operationErrors[0]);
                }
                else
                {
                    result[i] = AssetOperationResult.Exception(new AggregateException(operationErrors));
                }
            }
            else
            {
                result[i] = AssetOperationResult.Success;
            }
        }

        return result;
    }
}
