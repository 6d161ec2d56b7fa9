// Stand-in for the product's live viewport contract (Eltador.Cad.RenderingSync.ILiveViewport, SynchronizedLiveViewport): the
// renderer's viewport, and the wrapper through which the CAD host feeds it. The wrapper puts every call on the event queue,
// so the viewport receives them in order with the other events, when the queue is flushed.
using Eltador.Async;
using Eltador.Threading;

namespace Eltador.Cad.RenderingSync;

/// <summary>Implemented by the renderer.</summary>
public interface ILiveViewport
{
    void StartExport();
    void ReportProgress(ProgressInfo progress);
    void FinishExport();
    void InitializeContext(ViewportContext viewportContext, ViewContent viewContent, bool isNewWorld);
    void SetWorld(Eltador.Cad.FlatWorld.IFlatWorldHandle world);
    void SetCamera(Eltador.Cad.Views.Camera camera);
    void SetCameraSyncState(bool isCameraSyncEnabled);
    void SetAreLiveUpdatesRequested(bool areLiveUpdatesRequested);
    void SetGlobalSectionPlanes(Eltador.Cad.Views.GlobalSectionPlanes globalSectionPlanes);
    void SetSunPosition(Eltador.Cad.Views.SunPosition sunPosition);
}

public interface ISynchronizedLiveViewport
{
    ILiveViewport LiveViewport { get; }
    ISynchronizedEventQueue EventQueue { get; }

    /// <summary>Progress reports go to the viewport until the returned object is disposed.</summary>
    ISynchronizedExportProgress StartExport();
    void FinishExport();
    void InitializeContext(ViewportContext viewportContext, ViewContent viewContent, bool isNewWorld);
    void SetWorld(Eltador.Cad.FlatWorld.IFlatWorldHandle world);
    void SetCamera(Eltador.Cad.Views.Camera camera);
    void SetCameraSyncState(bool isCameraSyncEnabled);
    void SetAreLiveUpdatesRequested(bool areLiveUpdatesRequested);
    void SetGlobalSectionPlanes(Eltador.Cad.Views.GlobalSectionPlanes globalSectionPlanes);
    void SetSunPosition(Eltador.Cad.Views.SunPosition sunPosition);
}

public interface ISynchronizedExportProgress : IDisposable
{
    void ReportProgress(ProgressInfo progress);
}

public class SynchronizedLiveViewport : ISynchronizedLiveViewport
{
    public SynchronizedLiveViewport(ILiveViewport viewport, ISynchronizedEventQueue queue)
    {
        LiveViewport = viewport;
        EventQueue = queue;
    }

    public ILiveViewport LiveViewport { get; }
    public ISynchronizedEventQueue EventQueue { get; }

    public ISynchronizedExportProgress StartExport()
    {
        Post(EventArgs.Empty, _ => LiveViewport.StartExport());
        return new SynchronizedExportProgress(this);
    }

    public void FinishExport() => Post(EventArgs.Empty, _ => LiveViewport.FinishExport());

    public void InitializeContext(ViewportContext viewportContext, ViewContent viewContent, bool isNewWorld) =>
        Post((viewportContext, viewContent, isNewWorld), args => LiveViewport.InitializeContext(args.viewportContext, args.viewContent, args.isNewWorld));

    public void SetWorld(Eltador.Cad.FlatWorld.IFlatWorldHandle world) => Post(world, LiveViewport.SetWorld);

    public void SetCamera(Eltador.Cad.Views.Camera camera) => Post(camera, LiveViewport.SetCamera);

    public void SetCameraSyncState(bool isCameraSyncEnabled) => Post(isCameraSyncEnabled, LiveViewport.SetCameraSyncState);

    public void SetAreLiveUpdatesRequested(bool areLiveUpdatesRequested) => LiveViewport.SetAreLiveUpdatesRequested(EventQueue, areLiveUpdatesRequested);

    public void SetGlobalSectionPlanes(Eltador.Cad.Views.GlobalSectionPlanes globalSectionPlanes) => Post(globalSectionPlanes, LiveViewport.SetGlobalSectionPlanes);

    public void SetSunPosition(Eltador.Cad.Views.SunPosition sunPosition) => Post(sunPosition, LiveViewport.SetSunPosition);

    private void Post<T>(T args, Action<T> call) => EventQueue.Invoke<T>((_, a) => call(a), this, args);

    private sealed class SynchronizedExportProgress : ISynchronizedExportProgress
    {
        private readonly SynchronizedLiveViewport _viewport;
        private bool _isDisposed;

        public SynchronizedExportProgress(SynchronizedLiveViewport viewport)
        {
            _viewport = viewport;
        }

        public void ReportProgress(ProgressInfo progress)
        {
            if (_isDisposed)
            {
                return;
            }

            _viewport.Post(progress, _viewport.LiveViewport.ReportProgress);
        }

        public void Dispose()
        {
            _isDisposed = true;
        }
    }
}
