// Stand-in for the product's asset data (Eltador.Cad.Assets.PlaceableAsset, AssetSourceType): a renderer asset as a
// triangle mesh in millimetres, Y up.
using GlmSharp;

namespace Eltador.Cad.Assets;

public class PlaceableAsset
{
    public Guid Id { get; init; }

    public string Name { get; init; }

    public vec3[] Points { get; init; }

    public int[] TriangleIndices { get; init; }

    public AssetSourceType AssetSource { get; init; }
}

public enum AssetSourceType
{
    Remote,
    Local
}
