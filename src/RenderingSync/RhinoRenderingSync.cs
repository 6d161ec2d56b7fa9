/*
 * Creates and holds the single rendering session. ExportAndStartLiveSyncAsync runs on the
 * dispatcher with the shared event queue. It wraps the given viewport in a
 * SynchronizedLiveViewport bound to that same queue, has the factory build a session, and
 * initializes it with the active document, after stopping any session still running.
 * StopAllLiveSyncAsync stops that session and forgets it.
 * The Request methods only raise async events for subscribers to handle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Threading;

namespace Eltador.Rhino.Plugin.RenderingSync;

public class RhinoRenderingSync : ICadRenderingSync
{
    public event EventHandler<AsyncEventArgs>? StartRendererRequested;
    public event EventHandler<AsyncEventArgs>? StartEnvisionLiveLinkRequested;
    public event EventHandler<AsyncEventArgs>? OpenDocumentPanelRequested;

    private IRhinoRenderingSession? _currentSession;
    private readonly IRhinoDocuments _documents;
    private readonly ICadDispatcher _dispatcher;
    private readonly IRhinoRenderingSessionFactory _renderingSessionFactory;
    private readonly ISynchronizedEventQueue _eventQueue;

    public RhinoRenderingSync(IRhinoDocuments documents,
        ICadDispatcher dispatcher,
        IRhinoRenderingSessionFactory renderingSessionFactory,
        ISynchronizedEventQueue eventQueue)
    {
        _documents = documents;
        _dispatcher = dispatcher;
        _renderingSessionFactory = renderingSessionFactory;
        _eventQueue = eventQueue;
    }

    public async Task<ICadRenderingSession> ExportAndStartLiveSyncAsync(
        ILiveViewport viewport,
        ExportTarget exportTarget,
        CancellationToken cancellationToken)
    {
        // A session that is still running is stopped first, so only one is ever kept.
        await StopAllLiveSyncAsync();

        return await _dispatcher.InvokeAndFlushAsync(
            _eventQueue,
            () =>
        {
            var activeDocument = _documents.ActiveDocument;
            activeDocument.VerifyAccess();

            var synchronizedLiveViewport = new SynchronizedLiveViewport(viewport, _eventQueue);
            // The new session is kept so that StopAllLiveSyncAsync can stop it later.
            _currentSession = _renderingSessionFactory.CreateRenderingSession(synchronizedLiveViewport);
            _currentSession.Initialize(activeDocument, exportTarget);

            return _currentSession;
        }, DispatchSource.Logic);
    }

    public Task PreselectViewForNextStartAsync(ICadView view)
    {
        return Task.CompletedTask;
    }

    public Task SetGraphicsOverrideStateAsync(bool isEnabled)
    {
        return Task.CompletedTask;
    }

    public async Task StopAllLiveSyncAsync()
    {
        if (_currentSession == null)
        {
            return;
        }

        // The reference is cleared only after stopping completes. If stopping throws, the session
        // stays set.
        await _currentSession.StopLiveSyncAsync();
        _currentSession = null;
    }

    public async Task RequestStartRendererAsync()
    {
        await StartRendererRequested.InvokeAsync(this, new AsyncEventArgs());
    }

    public async Task RequestOpenDocumentPanelAsync()
    {
        await OpenDocumentPanelRequested.InvokeAsync(this, new AsyncEventArgs());
    }

    public async Task RequestStartEnvisionLiveLinkAsync()
    {
        await StartEnvisionLiveLinkRequested.InvokeAsync(this, new AsyncEventArgs());
    }
}
