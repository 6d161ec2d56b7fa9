// Stand-in for the product's asset strings (Eltador.Localization.Assets): English texts of asset editing.
namespace Eltador.Localization;

public static class Assets
{
    public static string Modification_ModifyAssets_Title => "Modify assets";
}
