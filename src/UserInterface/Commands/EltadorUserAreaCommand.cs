using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    /// <summary>
    /// Opens the user area dialog by delegating to the injected license object and handing back the
    /// task of that request.
    /// </summary>
    public class EltadorUserAreaCommand : EltadorCommonCommand
    {
        private readonly RhinoLicense _userAreaDialog;

        public EltadorUserAreaCommand(RhinoLicense userAreaDialog, ILogger logger)
            : base(logger)
        {
            _userAreaDialog = userAreaDialog;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            // The command's task is the dialog request's task.
            return _userAreaDialog.RequestOpenUserAreaDialogAsync();
        }

        public override string EnglishName => nameof(EltadorUserAreaCommand);
    }
}
