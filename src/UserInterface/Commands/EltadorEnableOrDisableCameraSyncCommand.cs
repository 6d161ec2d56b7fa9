/*
 * Toggles camera synchronisation by storing a copy of the shared rendering state with the
 * camera-sync flag flipped, then prints the new value on the command line.
 */
using Eltador.Localization;
using Eltador.Rhino.Plugin.RenderingSync;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EltadorEnableOrDisableCameraSyncCommand : BaseCommand
    {
        private readonly CurrentRenderingStateProvider _currentRenderingStateProvider;

        public EltadorEnableOrDisableCameraSyncCommand(CurrentRenderingStateProvider currentRenderingStateProvider,
            ILogger logger)
            : base(logger)
        {
            _currentRenderingStateProvider = currentRenderingStateProvider;
        }

        public override string EnglishName => nameof(EltadorEnableOrDisableCameraSyncCommand);

        protected override Result RunCore(RhinoDoc doc, RunMode mode)
        {
            var renderingState = _currentRenderingStateProvider.CurrentState;

            // The with expression copies the current state and changes only this flag, so every
            // other field carries over.
            var newRenderingState = renderingState with
            {
                IsCameraSyncEnabled = !renderingState.IsCameraSyncEnabled
            };
            // Assigning the new record back is what takes effect; building the copy alone leaves
            // the provider unchanged.
            _currentRenderingStateProvider.CurrentState = newRenderingState;

            // Prints the localized title followed by True or False.
            RhinoApp.WriteLine($"{Localization.Commands.CameraSync_Title}: {newRenderingState.IsCameraSyncEnabled}");
            return Result.Success;
        }
    }
}
