/*
 * Opens the document panel only while the renderer is running and an active document exists;
 * otherwise it prints a localized hint and does nothing else.
 */
using System.Threading.Tasks;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.RenderingSync;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    internal class EltadorOpenDocumentCommand : EltadorCommonCommand
    {
        private readonly RhinoDocuments _rhinoDocuments;
        private readonly CurrentRenderingStateProvider _currentRenderingStateProvider;
        private readonly RhinoRenderingSync _renderingSync;

        public EltadorOpenDocumentCommand(RhinoDocuments rhinoDocuments,
            CurrentRenderingStateProvider currentRenderingStateProvider, RhinoRenderingSync renderingSync,
            ILogger logger)
            : base(logger)
        {
            _rhinoDocuments = rhinoDocuments;
            _currentRenderingStateProvider = currentRenderingStateProvider;
            _renderingSync = renderingSync;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            // Both conditions must hold; a running renderer with no active document, for example,
            // still falls through to the hint.
            if (_currentRenderingStateProvider.CurrentState.IsRunning && _rhinoDocuments.ActiveDocument != null)
            {
                return _renderingSync.RequestOpenDocumentPanelAsync();
            }

            RhinoApp.WriteLine(Localization.Commands.ActiveDocument_RequireOpenDocumentAndRenderer);

            // A completed task is returned so the refusal ends as a normal completion, not a
            // fault.
            return Task.FromResult(0);
        }

        public override string EnglishName => nameof(EltadorOpenDocumentCommand);
    }
}
