// Stand-in for the product's feedback strings (Eltador.Localization.Feedback): English texts of the feedback dialog.
namespace Eltador.Localization;

public static class Feedback
{
    public static string Feedback_Title => "Feedback";
}
