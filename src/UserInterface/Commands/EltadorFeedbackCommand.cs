/*
 * Opens the feedback dialog by delegating to the injected dialog object and handing back its task.
 */
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EltadorFeedbackCommand : EltadorCommonCommand
    {
        private readonly RhinoFeedbackDialog _feedbackDialog;

        public EltadorFeedbackCommand(RhinoFeedbackDialog feedbackDialog, ILogger logger)
            : base(logger)
        {
            _feedbackDialog = feedbackDialog;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            // The dialog request's task becomes the command's own result.
            return _feedbackDialog.RequestOpenFeedbackDialogAsync();
        }

        public override string EnglishName => nameof(EltadorFeedbackCommand);
    }
}
