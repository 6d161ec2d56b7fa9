// Stand-in for the renderer's asset library (part of the RemoteCadConsumer stand-in): it holds one asset, a 1 m cube. Opened,
// its user places the cube with each placement mode the CAD host offers; while live sync runs, the user then edits the
// library assets shown in the renderer's world in one batch (a new cube, the first one moved 1 m along x, the last one
// removed, a cube scaled beyond any limit), and the library writes each result.
using Eltador.Cad.Assets;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using GlmSharp;

namespace Eltador.Cad.Remote;

internal static class RendererAssetLibrary
{
    /// <summary>Millimetres, Y up, as the renderer's assets are.</summary>
    private static readonly PlaceableAsset Cube = new()
    {
        Id = new Guid("5e1f6c3a-0d7b-4c52-9a8e-3b2f1d4c6a70"),
        Name = "Cube",
        AssetSource = AssetSourceType.Local,
        Points =
        [
            new(-500, 0, -500), new(500, 0, -500), new(500, 0, 500), new(-500, 0, 500),
            new(-500, 1000, -500), new(500, 1000, -500), new(500, 1000, 500), new(-500, 1000, 500)
        ],
        TriangleIndices =
        [
            0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6, 0, 4, 5, 0, 5, 1,
            1, 5, 6, 1, 6, 2, 2, 6, 7, 2, 7, 3, 3, 7, 4, 3, 4, 0
        ],
    };

    /// <summary>The world is in metres; asset operations take millimetres.</summary>
    private static readonly dmat4 ToMillimetres = dmat4.Scale(1000);

    public static async Task OpenAsync(ICadAssets assets, ICadRenderingSession? session, IFlatWorldHandle? world)
    {
        foreach (var strategy in assets.PlacementStrategies)
        {
            RendererOutput.Write($"placing '{Cube.Name}' ({strategy.PlacementMode}: {strategy.DisplayName})");
            var result = await strategy.PlaceAssetAsync(Cube, string.Empty).ConfigureAwait(false);
            RendererOutput.Write($"placement {(result.HasFailed ? "failed: " + result.FailureReason : result.IsCanceled ? "canceled" : "done")}");
        }

        if (session is null || world is null)
            return;

        var placed = world.Contents.Where(c => c.Content is ExportedAsset asset && asset.Id == Cube.Id).ToList();
        var operations = new List<ICadAssetOperation> { new CreateOperation { Asset = Cube, Transformation = dmat4.Translate(0, 0, 3000) } };
        if (placed.Count > 0)
            operations.Add(new ModifyOperation { AssetInstanceId = placed[0].Id, Transformation = dmat4.Translate(1000, 0, 0) * ToMillimetres * placed[0].Transformation });
        if (placed.Count > 1)
            operations.Add(new DeleteOperation { AssetInstanceId = placed[^1].Id });
        operations.Add(new CreateOperation { Asset = Cube, Transformation = dmat4.Scale(1e8) });

        var results = await session.ExecuteAssetOperationsAsync(null!, operations.ToArray()).ConfigureAwait(false);
        RendererOutput.Write(operations.Select((operation, i) => $"asset {operation.GetType().Name.Replace("Operation", "").ToLowerInvariant()}" +
            (operation is ModifyOperation m ? $" {m.AssetInstanceId}" : operation is DeleteOperation d ? $" {d.AssetInstanceId}" : "") +
            (results[i].Error is { } error ? $": refused ({error.Message})" : ": done")));
    }
}
