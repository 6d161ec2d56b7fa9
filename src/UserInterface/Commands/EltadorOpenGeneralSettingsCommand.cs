/*
 * Opens the general settings dialog by delegating to the injected settings object and handing back
 * its task.
 */
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EltadorOpenGeneralSettingsCommand : EltadorCommonCommand
    {
        private readonly RhinoSettings _settings;

        public EltadorOpenGeneralSettingsCommand(RhinoSettings settings, ILogger logger)
            : base(logger)
        {
            _settings = settings;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            // The command finishes with the task of the open request.
            return _settings.RequestOpenSettingsDialogAsync();
        }

        public override string EnglishName => nameof(EltadorOpenGeneralSettingsCommand);
    }
}
