// Stand-in for the product's view-management strings (Eltador.Localization.ViewManagement): English texts about view names.
namespace Eltador.Localization;

public static class ViewManagement
{
    /// <summary>{0}: the longest name allowed.</summary>
    public static string InvalidName_NameToLongError_Body => "The name is too long. A view name may have at most {0} characters.";
}
