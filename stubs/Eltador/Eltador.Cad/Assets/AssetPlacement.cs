// Stand-in for the product's asset placement contract (Eltador.Cad.Assets.IAssetPlacementStrategy, AssetPlacementResult,
// AssetPlacedEventArgs).
namespace Eltador.Cad.Assets;

public interface IAssetPlacementStrategy
{
    event EventHandler<AssetPlacedEventArgs> AssetPlaced;

    string DisplayName { get; }

    string PlacementMode { get; }

    Task<AssetPlacementResult> PlaceAssetAsync(PlaceableAsset asset, string parametricOptionsData);
}

public class AssetPlacedEventArgs : EventArgs
{
    public Guid AssetId { get; init; }

    public AssetSourceType AssetSource { get; init; }

    public IAssetPlacementStrategy Strategy { get; init; }
}

public class AssetPlacementResult
{
    private AssetPlacementResult(bool isHandled, bool hasFailed, bool isCanceled, string? failureReason)
    {
        IsHandled = isHandled;
        HasFailed = hasFailed;
        IsCanceled = isCanceled;
        FailureReason = failureReason;
    }

    public bool IsHandled { get; }

    public bool HasFailed { get; }

    public bool IsCanceled { get; }

    public string? FailureReason { get; }

    public static AssetPlacementResult CreateSucceeded(bool isHandled) => new(isHandled, false, false, null);

    public static AssetPlacementResult CreateFailed(bool isHandled, string reason) => new(isHandled, true, false, reason);

    public static AssetPlacementResult CreateCanceled(bool isHandled) => new(isHandled, false, true, null);
}
