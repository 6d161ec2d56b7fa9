// Stand-in for the product's host capability contract (Eltador.Cad.ICadConfiguration).
namespace Eltador.Cad;

public interface ICadConfiguration
{
    bool HasRpcSupport { get; }

    bool IsBimSupported { get; }

    string NameForViews { get; }

    bool AllowCadInputDuringExport { get; }

    bool AreMaterialPersistentIdsSupported { get; }
}
