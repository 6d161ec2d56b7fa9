// Stand-in for RhinoCommon's dialogs (Rhino.UI.Dialogs, ShowMessageButton, ShowMessageIcon): a message box printed to standard output.
namespace Rhino.UI
{
	public static class Dialogs
	{
		public static void ShowMessage(string message, string title) =>
			ShowMessage(message, title, ShowMessageButton.OK, ShowMessageIcon.None);

		public static void ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon) =>
			RhinoApp.WriteLine(icon == ShowMessageIcon.None ? $"[{title}] {message}" : $"[{title}] ({icon}) {message}");
	}

	public enum ShowMessageButton
	{
		OK = 0,
	}

	public enum ShowMessageIcon
	{
		None = 0,
		Error = 16,
	}
}

// The plug-in's Rendering/RhinoLightParser.cs imports this namespace without using a type from it.
namespace Rhino.UI.Controls
{
	internal static class NamespaceMarker { }
}
