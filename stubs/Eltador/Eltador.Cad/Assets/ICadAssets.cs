// Stand-in for the product's asset contract (Eltador.Cad.Assets.ICadAssets): the host asks the renderer to open its asset library
// and offers the renderer its ways of placing a library asset into the document.
namespace Eltador.Cad.Assets;

public interface ICadAssets
{
    event EventHandler<AsyncEventArgs> OpenAssetLibraryRequested;

    Task RequestOpenAssetLibraryAsync();

    IReadOnlyList<IAssetPlacementStrategy> PlacementStrategies { get; }
}
