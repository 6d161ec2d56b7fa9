// Stand-in for the product's general strings (Eltador.Localization.Miscellaneous): English texts used in several places.
namespace Eltador.Localization;

public static class Miscellaneous
{
    /// <summary>Name of a document that was never saved.</summary>
    public static string Untitled_Name => "Untitled";
}
