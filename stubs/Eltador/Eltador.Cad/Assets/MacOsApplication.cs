// Stand-in for the product's macOS helper (Eltador.Cad.Assets.MacOsApplication) that brings the host window to the front.
namespace Eltador.Cad.Assets;

public static class MacOsApplication
{
    public static void Activate()
    {
        // The stand-in host is a console program without a window, so there is nothing to bring to the front.
    }
}
