/*
 * Starts the renderer for the current document unless the live link is the current export target.
 * In that case it writes a help text to the command line, shows the same text in a message box
 * through the dispatcher and returns that dispatch task instead of starting anything. Otherwise it
 * makes sure an active document is set and then requests the renderer start.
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
    public class EltadorStartCommand : EltadorCommonCommand
    {
        private readonly RhinoRenderingSync _renderingSync;
        private readonly IRhinoDocuments _documents;
        private readonly Plugin.DependencyInjection.IRhinoApp _rhinoApp;
        private readonly ICadDispatcher _dispatcher;
        private readonly CurrentRenderingStateProvider _currentRenderingStateProvider;

        public EltadorStartCommand(RhinoRenderingSync renderingSync,
            IRhinoDocuments documents,
            CurrentRenderingStateProvider currentRenderingStateProvider,
            Plugin.DependencyInjection.IRhinoApp rhinoApp,
            ICadDispatcher dispatcher,
            ILogger logger)
            : base(logger)
        {
            _renderingSync = renderingSync;
            _documents = documents;
            _currentRenderingStateProvider = currentRenderingStateProvider;
            _rhinoApp = rhinoApp;
            _dispatcher = dispatcher;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            // This command refuses while LiveLink is the export target, and the live-link start
            // command refuses while Envision is, which keeps the two starts apart.
            if (_currentRenderingStateProvider.CurrentState.ExportTarget == ExportTarget.LiveLink)
            {
                _rhinoApp.WriteLine(Localization.Commands.Eltador_EnvisionLiveLinkRunning_Disabled_HelpText);
                // The message box is shown through the dispatcher, and the command's task is that
                // invocation's task.
                return _dispatcher.InvokeAsync(() =>
                {
                    _rhinoApp.ShowMessage(Localization.Commands.Eltador_EnvisionLiveLinkRunning_Disabled_HelpText,
                        Localization.Commands.Shared_EltadorNotStarted_Title);
                });
            }

            // The command's doc fills the active document only when none is set, so an existing
            // active document is kept even if doc differs.
            if (_documents.ActiveDocument == null)
            {
                _documents.InitializeActiveDocument(doc);
            }

            // Reached for any export target other than LiveLink.
            return _renderingSync.RequestStartRendererAsync();
        }

        /// <summary>
        /// A literal equal to the class name, matching the nameof used by the other commands.
        /// </summary>
        public override string EnglishName => "EltadorStartCommand";
    }
}
