// Stand-in for the product's asset edit operations (Eltador.Cad.Assets.ICadAssetOperation and its kinds, AssetOperationResult):
// transformations are in millimetres in the renderer's world frame.
using Eltador.Cad.FlatWorld;
using GlmSharp;

namespace Eltador.Cad.Assets;

public interface ICadAssetOperation
{
}

public class CreateOperation : ICadAssetOperation
{
    public dmat4 Transformation { get; init; }

    public PlaceableAsset Asset { get; init; }

    public string ParametricOptionsData { get; init; }
}

public class DeleteOperation : ICadAssetOperation
{
    public FlatWorldContentInstanceId AssetInstanceId { get; init; }
}

public class ModifyOperation : ICadAssetOperation
{
    public FlatWorldContentInstanceId AssetInstanceId { get; init; }

    public dmat4 Transformation { get; init; }

    public string ParametricOptionsData { get; init; }
}

public class AssetOperationResult
{
    private AssetOperationResult(Exception? error)
    {
        Error = error;
    }

    public Exception? Error { get; }

    public static AssetOperationResult Success { get; } = new(null);

    public static AssetOperationResult Exception(Exception error) => new(error);
}
