/*
 * Opens the add-in's About dialog. Its work runs through RunCoreAsync from the
 * EltadorCommonCommand base class.
 */
using Rhino;
using Rhino.Commands;
using System.Threading.Tasks;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EltadorAboutCommand : EltadorCommonCommand
    {
        private readonly RhinoAboutDialog _aboutDialog;

        public EltadorAboutCommand(RhinoAboutDialog aboutDialog, ILogger logger) : base(logger)
        {
            _aboutDialog = aboutDialog;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            return _aboutDialog.RequestOpenAboutDialogAsync();
        }

        /// <summary>
        /// This matches the name in the toolbar macro script "!EltadorAboutCommand".
        /// </summary>
        public override string EnglishName => "EltadorAboutCommand";
    }
}
