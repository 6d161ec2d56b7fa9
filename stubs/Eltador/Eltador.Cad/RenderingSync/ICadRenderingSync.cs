// Stand-in for the product's live-link contract (Eltador.Cad.RenderingSync.ICadRenderingSync, ICadRenderingSession): what the
// renderer asks of the CAD host to export a document and keep a live viewport in step with it.
using Eltador.Cad.Assets;
using Eltador.Cad.Bim;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.Cad.Views;

namespace Eltador.Cad.RenderingSync;

public interface ICadRenderingSync
{
    event EventHandler<AsyncEventArgs>? StartRendererRequested;
    event EventHandler<AsyncEventArgs>? StartEnvisionLiveLinkRequested;
    event EventHandler<AsyncEventArgs>? OpenDocumentPanelRequested;

    Task<ICadRenderingSession> ExportAndStartLiveSyncAsync(ILiveViewport viewport, ExportTarget exportTarget, CancellationToken cancellationToken);
    Task PreselectViewForNextStartAsync(ICadView view);
    Task SetGraphicsOverrideStateAsync(bool isEnabled);
    Task StopAllLiveSyncAsync();
    Task RequestStartRendererAsync();
    Task RequestOpenDocumentPanelAsync();
    Task RequestStartEnvisionLiveLinkAsync();
}

public interface ICadRenderingSession
{
    Task StopLiveSyncAsync();
    Task ExportViewportAsync();
    Task ExportDocumentAsync(ICadDocument document);
    Task ExportViewAsync(ICadView view);
    Task SetExportTargetAsync(ExportTarget exportTarget);
    Task SetReportedViewAsync(ICadView view);
    Task SetCaptureStateAsync(CaptureState captureState);
    Task SetLiveUpdatesRestrictionAsync(LiveUpdatesRestriction liveUpdatesRestriction);
    Task OverwriteMaterialAsync(ICadMaterial material, Material data);
    Task<AssetOperationResult[]> ExecuteAssetOperationsAsync(IProgress<int> progress, params ICadAssetOperation[] operations);
    Task<IBimElement[]> GetAllBimElementsAsync();
}
