/*
 * Treats a metallic value of 0.5 or above as metal.
 */
namespace Eltador.Rhino.Plugin.Materials
{
    public static class RhinoMaterialThresholds
    {
        public static bool IsMetal(double metallic) => metallic >= 0.5;
    }
}
