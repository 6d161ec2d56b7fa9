// Stand-in for the product's debugging contract (Eltador.Cad.ICadDebug).
using Eltador.Cad.Documents;
using Eltador.Cad.ExportedWorld;

namespace Eltador.Cad;

public interface ICadDebug
{
    string FormatExportId(ICadDocument document, ExportId id);
}
