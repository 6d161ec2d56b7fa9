/*
 * The host application's text output and message box, as the commands use them.
 */
namespace Eltador.Rhino.Plugin.DependencyInjection
{
    public interface IRhinoApp
    {
        void WriteLine(string message);

        void ShowMessage(string message, string title = "");
    }
}
