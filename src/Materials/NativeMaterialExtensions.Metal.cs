/*
 * Treats a Rhino material as metal only when it has a render material that reports
 * SmellsLikeMetal; a missing render material gives false.
 */
using System.Drawing;

using Eltador.Materials;

using GlmSharp;

using Rhino.DocObjects;

namespace Eltador.Rhino.Plugin.Materials
{
    /// <summary>
    /// Rhino Material helpers
    /// </summary>
    public static partial class NativeMaterialExtensions
    {
        public static bool IsMetalMaterial(this Material material)
        {
            return material.RenderMaterial is { } renderMaterial && renderMaterial.SmellsLikeMetal;
        }
    }
}
