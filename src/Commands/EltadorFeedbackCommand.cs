/*
 * Command that requests the feedback dialog. EltadorCommonCommand runs the request on the thread
 * pool, and its failures are logged and shown instead of being returned to Rhino.
 */
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	using Eltador.Rhino.Plugin.UserInterface;

	public class EltadorFeedbackCommand : EltadorCommonCommand
	{
		private readonly RhinoFeedbackDialog _feedbackDialog;

		public EltadorFeedbackCommand(RhinoFeedbackDialog feedbackDialog)
		{
			_feedbackDialog = feedbackDialog;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			return _feedbackDialog.RequestOpenFeedbackDialogAsync();
		}

		public override string EnglishName { get; } = "EltadorFeedbackCommand";
	}
}
