/*
 * A CAD material backed by an Eltador render material of a Rhino document.
 */
using Eltador.Cad.Materials;

namespace Eltador.Rhino.Plugin.Materials
{
    public interface IRhinoMaterial : ICadMaterial
    {
        void VerifyAccess();

        uint GetEltadorRenderMaterialHash();
    }
}
