// Stand-in for the renderer (Eltador.Cad.Remote.RemoteCadConsumer, the default ICadConsumer): it writes a "renderer:" line
// for each request and event it receives from the CAD host, and on a start request exports the active document into its
// own live viewport (RendererLiveViewport), which writes what it is given. As the renderer keeps its data in documents, it
// lists the data, the site, the materials and the named views of each opened document, and stores its default visual settings preset when live sync starts.
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using System.Security.Cryptography;
using System.Text;

namespace Eltador.Cad.Remote;

public class RemoteCadConsumer : ICadConsumer
{
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private readonly RendererLiveViewport _viewport = new();
    private ICad? _cad;
    private ICadRenderingSession? _session;
    private readonly List<(string Name, ICadEmbeddedDataObjects Store)> _dataStores = new();
    private static readonly DataObjectIdentifier DefaultPresetId = new(new Guid("c0ffee00-5e77-4a1e-9c2d-000000000001"), "");

    /// <summary>
    /// Only subscribes; the plug-in waits on this task on the UI thread, so nothing here waits for the host.
    /// </summary>
    public Task StartupAsync(ICad cad)
    {
        _cad = cad;
        Subscribe(cad);
        RendererOutput.Write($"started for {cad.Environment?.SemanticHostVersion?.ToInformationalString()}");
        return Task.CompletedTask;
    }

    public async Task ShutdownAsync(ConsumerShutdownReason reason)
    {
        RendererOutput.Write($"shutdown ({reason})");
        if (_cad is null)
            return;

        await _cad.RenderingSync.StopAllLiveSyncAsync().ConfigureAwait(false);
        _session = null;
        RendererOutput.Write("live sync stopped");
    }

    private void Subscribe(ICad cad)
    {
        cad.License.OpenEltadorStoreRequested += (_, _) => RendererOutput.Write("OpenEltadorStoreRequested");
        cad.License.OpenUserAreaRequested += (_, _) => RendererOutput.Write("OpenUserAreaRequested");
        cad.Settings.OpenGeneralSettingsDialogRequested += (_, _) => RendererOutput.Write("OpenGeneralSettingsDialogRequested");
        cad.FeedbackDialog.OpenFeedbackDialogRequested += (_, _) => RendererOutput.Write("OpenFeedbackDialogRequested");
        cad.AboutDialog.OpenAboutDialogRequested += (_, _) => RendererOutput.Write("OpenAboutDialogRequested");
        cad.UploadManagement.OpenUploadManagementDialogRequested += (_, _) => RendererOutput.Write("OpenUploadManagementDialogRequested");
        cad.Assets.OpenAssetLibraryRequested += (_, e) =>
        {
            RendererOutput.Write("OpenAssetLibraryRequested");
            e.Defer(RendererAssetLibrary.OpenAsync(cad.Assets, _session, _viewport.World));
        };
        foreach (var strategy in cad.Assets.PlacementStrategies)
            strategy.AssetPlaced += (_, e) => RendererOutput.Write($"AssetPlaced {e.AssetId} ({e.AssetSource}) by {e.Strategy.PlacementMode}");
        cad.Sound.SoundSourcePlacementRequested += (_, _) => RendererOutput.Write("SoundSourcePlacementRequested");
        cad.StoredRenderings.TakeScreenshotRequested += (_, _) => RendererOutput.Write("TakeScreenshotRequested");
        cad.CustomObjects.OpenCustomObjectsDialogRequested += (_, _) => RendererOutput.Write("OpenCustomObjectsDialogRequested");
        cad.CustomObjects.SaveNativeObjectAsExternalDocumentRequested += (_, _) => RendererOutput.Write("SaveNativeObjectAsExternalDocumentRequested");
        cad.RenderingSync.OpenDocumentPanelRequested += (_, _) => RendererOutput.Write("OpenDocumentPanelRequested");
        cad.RenderingSync.StartRendererRequested += (_, e) => OnStartRequested(e, "StartRendererRequested", ExportTarget.Envision);
        cad.RenderingSync.StartEnvisionLiveLinkRequested += (_, e) => OnStartRequested(e, "StartEnvisionLiveLinkRequested", ExportTarget.LiveLink);
        cad.Materials.OpenMaterialLibraryRequested += (_, _) => RendererOutput.Write("OpenMaterialLibraryRequested");
        cad.Materials.OpenMaterialEditorRequested += (_, _) => RendererOutput.Write("OpenMaterialEditorRequested");
        cad.Views.OpenViewPanelRequested += (_, _) => RendererOutput.Write("OpenViewPanelRequested");

        cad.Documents.ActiveDocumentChanged += (_, e) => RendererOutput.Write($"ActiveDocumentChanged {Describe(e.ActiveDocument)}");
        cad.Documents.DocumentOpened += (_, e) => RendererOutput.Write($"DocumentOpened {Describe(e.Document)}");
        cad.Documents.DocumentClosed += (_, e) => RendererOutput.Write($"DocumentClosed {Describe(e.Document)}");
        cad.Documents.DocumentRenamed += (_, e) => RendererOutput.Write($"DocumentRenamed {Describe(e.Document)}");
        cad.Documents.DocumentAccessChanged += (_, e) => RendererOutput.Write($"DocumentAccessChanged {Describe(e.Document)}");
        cad.Documents.DocumentOpened += (_, e) => _ = LoadDocumentAsync(e.Document);

        cad.Views.ViewAdded += (_, e) => RendererOutput.Write($"ViewAdded '{e.View?.Name}'");
        cad.Views.ViewRemoved += (_, e) => RendererOutput.Write($"ViewRemoved '{e.View?.Name}'");
        cad.Views.ViewChanged += (_, e) => RendererOutput.Write($"ViewChanged '{e.OldName}' -> '{e.View?.Name}'");

        cad.Materials.MaterialAdded += (_, e) => RendererOutput.Write($"MaterialAdded {Describe(e.Material)}");
        cad.Materials.MaterialRemoved += (_, e) => RendererOutput.Write($"MaterialRemoved {Describe(e.Material)}");
        cad.Materials.MaterialChanged += (_, e) => RendererOutput.Write($"MaterialChanged {Describe(e.Material)}");
        cad.Materials.SelectedMaterialChanged += (_, _) => RendererOutput.Write("SelectedMaterialChanged");

        var embeddedData = cad.EmbeddedData;
        SubscribeEmbeddedData(nameof(embeddedData.EltadorViews), embeddedData.EltadorViews);
        SubscribeEmbeddedData(nameof(embeddedData.VisualSettingPresets), embeddedData.VisualSettingPresets);
        SubscribeEmbeddedData(nameof(embeddedData.CollaborationIssues), embeddedData.CollaborationIssues);
        SubscribeEmbeddedData(nameof(embeddedData.SiteContextConfiguration), embeddedData.SiteContextConfiguration);
        SubscribeEmbeddedData(nameof(embeddedData.SiteContextData), embeddedData.SiteContextData);
        SubscribeEmbeddedData(nameof(embeddedData.BuildingPerformance), embeddedData.BuildingPerformance);
        SubscribeEmbeddedData(nameof(embeddedData.RoomDetection), embeddedData.RoomDetection);
        SubscribeEmbeddedData(nameof(embeddedData.LightPresets), embeddedData.LightPresets);
    }

    private void SubscribeEmbeddedData(string name, ICadEmbeddedDataObjects store)
    {
        _dataStores.Add((name, store));
        store.DataObjectsModified += (_, e) => RendererOutput.Write(
            $"DataObjectsModified {name} in {Describe(e.Document)}: " +
            $"added [{string.Join(", ", e.Added.Select(x => Describe(x.Identifier)))}], " +
            $"changed [{string.Join(", ", e.Changed.Select(x => Describe(x.Identifier)))}], " +
            $"deleted [{string.Join(", ", e.Deleted.Select(Describe))}]");
    }

    /// <summary>
    /// The export runs on the thread pool and is attached to the request, so the requester's task ends after it, while
    /// the thread that raised the request is never held.
    /// </summary>
    private void OnStartRequested(AsyncEventArgs args, string request, ExportTarget target)
    {
        RendererOutput.Write(request);
        args.Defer(Task.Run(() => StartLiveSyncAsync(target)));
    }

    private async Task StartLiveSyncAsync(ExportTarget target)
    {
        await _startLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // A new start replaces the running live sync.
            if (_session is not null)
            {
                await _cad!.RenderingSync.StopAllLiveSyncAsync().ConfigureAwait(false);
                _session = null;
            }

            _session = await _cad!.RenderingSync.ExportAndStartLiveSyncAsync(_viewport, target, CancellationToken.None).ConfigureAwait(false);
            RendererOutput.Write($"live sync started ({target})");
            if (_cad.Documents.ActiveDocument is { } document)
                await _cad.EmbeddedData.VisualSettingPresets.ExecuteOperationsAsync(document,
                    [new SetEmbeddedDataOperation(new DataObject(DefaultPresetId, "preset 'Default': exposure auto, sky physical"))]).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            RendererOutput.Write($"start failed ({target}): {e.GetBaseException().Message}");
        }
        finally
        {
            _startLock.Release();
        }
    }

    /// <summary>Lists the data stored in the document (length and SHA-1 prefix of each value), then asks for its site and reads its materials.</summary>
    private async Task LoadDocumentAsync(ICadDocument document)
    {
        try
        {
            var stored = _dataStores.SelectMany(kind => kind.Store.GetAllStoredData(document).Select(o =>
                $"  {kind.Name} {Describe(o.Identifier)}: {o.Data.Length} characters, sha1 {Checksum(o.Data)}")).ToList();
            RendererOutput.Write(stored.Prepend($"stored data in {Describe(document)}: {(stored.Count == 0 ? "none" : $"{stored.Count} object(s)")}"));
            var site = await _cad!.SiteLocations.GetSiteLocationAsync(document).ConfigureAwait(false);
            RendererOutput.Write($"site of {Describe(document)}: " + (site.GeoLocation is { } geo
                ? $"latitude {Degrees(geo.Latitude)}°, longitude {Degrees(geo.Longitude)}°, north {Degrees(geo.NorthAngle)}°"
                : "no geographic location") + $", elevation {RendererOutput.Format(site.Elevation)} m");
            foreach (var material in await _cad.Materials.GetAllMaterialsAsync(document).ConfigureAwait(false))
                RendererOutput.Write($"material of {Describe(document)}: {Describe(material)}, reads as {RendererLiveViewport.DescribeMaterial(await material.ReadAsync().ConfigureAwait(false))}");
            foreach (var view in await _cad.Views.GetAllViewsAsync(document).ConfigureAwait(false))
                RendererOutput.Write($"view of {Describe(document)}: '{view.Name}', {RendererLiveViewport.DescribeCamera(await view.GetCameraAsync().ConfigureAwait(false))}");
        }
        catch (Exception e)
        {
            RendererOutput.Write($"loading {Describe(document)} failed: {e.GetBaseException().Message}");
        }
    }

    private static string Degrees(double radians) => RendererOutput.Format(radians * 180 / Math.PI);

    private static string Checksum(string text)
    {
        using var sha1 = SHA1.Create();
        return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)).Take(4).Select(b => b.ToString("x2")));
    }

    private static string Describe(ICadDocument? document) =>
        document is null ? "(none)" : $"'{document.Name}'" + (document.Filepath is null ? "" : $" ({document.Filepath})");

    private static string Describe(ICadMaterial? material) =>
        material is null ? "(none)" : $"'{material.Name}'" + (material.Preview is null ? "" :
            $" {material.Preview.MaterialType} colour {RendererOutput.Format(material.Preview.Color)}");

    private static string Describe(DataObjectIdentifier identifier) =>
        identifier.Scope.Length == 0 ? identifier.Id.ToString() : $"{identifier.Id}/{identifier.Scope}";
}
