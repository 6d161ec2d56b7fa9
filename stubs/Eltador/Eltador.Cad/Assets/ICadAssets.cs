// Stand-in for the product's asset contract (Eltador.Cad.Assets.ICadAssets): the host asks the renderer to open its asset library.
namespace Eltador.Cad.Assets;

public interface ICadAssets
{
    event EventHandler<AsyncEventArgs> OpenAssetLibraryRequested;

    Task RequestOpenAssetLibraryAsync();
}
