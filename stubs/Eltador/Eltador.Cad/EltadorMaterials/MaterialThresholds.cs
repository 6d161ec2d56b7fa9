// Stand-in for the product's material thresholds (Eltador.Materials.MaterialThresholds): when an opacity means a cut-out mask
// and when an image fade means a texture blended with a colour.
namespace Eltador.Materials;

public static class MaterialThresholds
{
    private const double Tolerance = 1e-6;

    /// <summary>
    /// A fully opaque material with a transparency texture uses that texture as a cut-out mask;
    /// any lower opacity makes it see-through.
    /// </summary>
    public static bool IsTransparancyMask(this double opacity) => opacity >= 1.0 - Tolerance;

    /// <summary>
    /// A fade below 1 lets the plain colour show through the texture.
    /// </summary>
    public static bool IsColoredAlbedoTexture(this double imageFade) => imageFade < 1.0 - Tolerance;
}
