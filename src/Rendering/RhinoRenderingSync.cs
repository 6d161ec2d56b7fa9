/*
 * Starts live synchronization for the active Rhino document. On the CAD dispatcher it creates a
 * rendering session and initializes it. Cancelling the token later closes that session.
 * RequestStartRendererAsync raises StartRendererRequested and awaits its handlers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Logging;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Logging;
using Eltador.Rhino.Plugin.Views;
using Rhino;
using Rhino.Display;
using Rhino.PlugIns;
using Rhino.UI.QuickAccess;

namespace Eltador.Rhino.Plugin.Rendering;

public class RhinoRenderingSync : ICadRenderingSync
{
    private readonly IRhinoDocuments _documents;
    private readonly ICadDispatcher _cadDispatcher;
    private readonly RhinoRenderingSessionFactory _renderingSessionFactory;
    private readonly ILogger _logger;

    public event EventHandler<AsyncEventArgs> StartRendererRequested;

    public RhinoRenderingSync(IRhinoDocuments documents, ICadDispatcher cadDispatcher, RhinoRenderingSessionFactory renderingSessionFactory, ILogger logger)
    {
        _documents = documents;
        _cadDispatcher = cadDispatcher;
        _renderingSessionFactory = renderingSessionFactory;
        _logger = logger;
    }
    
    public async Task<ICadRenderingSession> ExportAndStartLiveSyncAsync(ILiveViewport viewport, CancellationToken cancellationToken)
    {
        return await _cadDispatcher.InvokeAsync(() =>
        {
            var document = (RhinoDocument) _documents.ActiveDocument;
            document.VerifyAccess();

            var session = _renderingSessionFactory.CreateRenderingSession(viewport, cancellationToken);
            
            session.Initialize(document);
            // If the token is already cancelled, Register runs the callback at once; in every case
            // Close is dispatched to the CAD thread and the returned task is not awaited.
            cancellationToken.Register(() => _cadDispatcher.InvokeAsync(() => session.Close()));
            
            return session;
        });
    }

    public Task PreselectViewForNextStartAsync(ICadView view)
    {
        // Completes immediately without doing anything.
        return Task.FromResult(0);
    }

    public async Task RequestStartRendererAsync()
    {
        await StartRendererRequested.InvokeAsync(this, new AsyncEventArgs());
    }
}
