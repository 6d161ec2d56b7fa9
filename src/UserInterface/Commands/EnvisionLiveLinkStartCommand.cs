/*
 * Starts the live link for the current document as the counterpart of the renderer start command.
 * If Envision is the current export target it writes a help text, shows it again in a message box
 * through the dispatcher and returns that task without starting. Otherwise it sets the active
 * document from the command's document when none is set, then requests the live link start.
 */
using System.Threading.Tasks;
using Eltador.Cad.RenderingSync;
using Eltador.Localization;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.RenderingSync;
using Eltador.Threading;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EnvisionLiveLinkStartCommand : EltadorCommonCommand
    {
        private readonly RhinoRenderingSync _renderingSync;
        private readonly IRhinoDocuments _documents;
        private readonly Plugin.DependencyInjection.IRhinoApp _rhinoApp;
        private readonly ICadDispatcher _dispatcher;
        private readonly CurrentRenderingStateProvider _currentRenderingStateProvider;

        public EnvisionLiveLinkStartCommand(ILogger logger, RhinoRenderingSync renderingSync,
            IRhinoDocuments documents, Plugin.DependencyInjection.IRhinoApp rhinoApp, ICadDispatcher dispatcher,
            CurrentRenderingStateProvider currentRenderingStateProvider)
            : base(logger)
        {
            _renderingSync = renderingSync;
            _documents = documents;
            _rhinoApp = rhinoApp;
            _dispatcher = dispatcher;
            _currentRenderingStateProvider = currentRenderingStateProvider;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            // Refuses only while Envision is the export target; any other target, LiveLink
            // included, continues on to the start request.
            if (_currentRenderingStateProvider.CurrentState.ExportTarget == ExportTarget.Envision)
            {
                _rhinoApp.WriteLine(Localization.Commands.EnvisionLiveLink_EltadorRunning_Disabled_HelpText);

                // The message box goes through the dispatcher, and the command completes with that
                // invocation's task rather than a start request.
                return _dispatcher.InvokeAsync(() =>
                {
                    _rhinoApp.ShowMessage(Localization.Commands.EnvisionLiveLink_EltadorRunning_Disabled_HelpText,
                        Localization.Commands.EnvisionLiveLink_Start_Error_Title);
                });
            }

            // An active document that is already set is kept; doc is used only when there is none.
            if (_documents.ActiveDocument == null)
            {
                _documents.InitializeActiveDocument(doc);
            }

            // Reached for every export target except Envision.
            return _renderingSync.RequestStartEnvisionLiveLinkAsync();
        }

        /// <summary>
        /// A literal equal to the class name, matching the nameof used by the other commands.
        /// </summary>
        public override string EnglishName => "EnvisionLiveLinkStartCommand";
    }
}
