/*
 * Formats an export id for debug output as its plain ToString text; the document is ignored.
 */
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.ExportedWorld;
using JetBrains.Annotations;

namespace Eltador.Rhino.Plugin.Debugging;

public class RhinoDebug : ICadDebug
{
    public string FormatExportId([NotNull] ICadDocument document, ExportId id)
    {
        return id.ToString();
    }
}
