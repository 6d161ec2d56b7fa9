/*
 * Carries per-instance front and back material ids, which ParseGeometryInstance uses only when
 * they are neither Empty nor NoMaterial.
 */
using Eltador.Cad.ExportedWorld;

namespace Eltador.Rhino.Plugin.Rendering
{
    public record ExtraMeshInstanceInformation
    {
        public ExportId FrontMaterialId { get; set; }
        public ExportId BackMaterialId { get; set; }

        public static ExtraMeshInstanceInformation CreateExtraInformation(ExportId frontMaterial, ExportId backMaterial)
        {
            return new ExtraMeshInstanceInformation()
            {
                FrontMaterialId = frontMaterial,
                BackMaterialId = backMaterial,
            };
        }
    }
}
