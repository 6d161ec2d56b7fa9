/*
 * Rhino command that ignores the document and run mode and returns the task from asking the
 * RhinoLicense instance given at construction to open the user area dialog.
 */
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	using Eltador.Rhino.Plugin.UserInterface;

	public class EltadorUserAreaCommand : EltadorCommonCommand
	{
		private readonly RhinoLicense _userAreaDialog;

		public EltadorUserAreaCommand(RhinoLicense userAreaDialog)
		{
			_userAreaDialog = userAreaDialog;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			return _userAreaDialog.RequestOpenUserAreaDialogAsync();
		}

		/// <summary>
		/// Fixed name under which Rhino registers and invokes this command.
		/// </summary>
		public override string EnglishName { get; } = "EltadorUserAreaCommand";
	}
}
