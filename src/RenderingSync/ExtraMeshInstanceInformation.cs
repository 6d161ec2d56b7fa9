/*
 * Holds the front and back material ids exported for one mesh instance; as a record, two instances
 * are equal when both ids match.
 */
using Eltador.Cad.ExportedWorld;

namespace Eltador.Rhino.Plugin.RenderingSync;

public record ExtraMeshInstanceInformation
{
    public ExportId FrontMaterialId { get; set; }

    public ExportId BackMaterialId { get; set; }

    #region Constructors

    public static ExtraMeshInstanceInformation CreateExtraInformation(
        ExportId frontMaterial,
        ExportId backMaterial)
    {
        return new()
        {
            FrontMaterialId = frontMaterial,
            BackMaterialId = backMaterial,
        };
    }

    #endregion Constructors
}
