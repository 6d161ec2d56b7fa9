/*
 * Command that asks the about dialog to open. EltadorCommonCommand starts the request on the
 * thread pool, so Rhino gets Success before the request completes.
 */
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	using Eltador.Rhino.Plugin.UserInterface;

	public class EltadorAboutCommand : EltadorCommonCommand
	{
		private readonly RhinoAboutDialog _aboutDialog;

		public EltadorAboutCommand(RhinoAboutDialog aboutDialog)
		{
			_aboutDialog = aboutDialog;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			return _aboutDialog.RequestOpenAboutDialogAsync();
		}

		public override string EnglishName { get; } = "EltadorAboutCommand";
	}
}
