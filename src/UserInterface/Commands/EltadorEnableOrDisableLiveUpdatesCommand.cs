/*
 * Toggles whether live updates are requested: it stores a copy of the shared rendering state with
 * the flag flipped, forwards the new value to the live viewport when one exists, and prints an on
 * or off message.
 */
using Eltador.Async;
using Eltador.Localization;
using Eltador.Rhino.Plugin.RenderingSync;
using Eltador.Threading;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EltadorEnableOrDisableLiveUpdatesCommand : BaseCommand
    {
        private readonly CurrentRenderingStateProvider _currentRenderingStateProvider;
        private readonly ISynchronizedEventQueue _eventQueue;

        public EltadorEnableOrDisableLiveUpdatesCommand(CurrentRenderingStateProvider currentRenderingStateProvider,
            ISynchronizedEventQueue eventQueue, ILogger logger)
            : base(logger)
        {
            _currentRenderingStateProvider = currentRenderingStateProvider;
            _eventQueue = eventQueue;
        }

        public override string EnglishName => nameof(EltadorEnableOrDisableLiveUpdatesCommand);

        protected override Result RunCore(RhinoDoc doc, RunMode mode)
        {
            var renderingState = _currentRenderingStateProvider.CurrentState;

            // Only AreLiveUpdatesRequested changes; the rest of the state is copied into the new
            // record.
            var newRenderingState = renderingState with
            {
                AreLiveUpdatesRequested = !renderingState.AreLiveUpdatesRequested
            };
            _currentRenderingStateProvider.CurrentState = newRenderingState;

            // With no live viewport attached, the null-conditional skips this call and only the
            // stored state changes; the event queue is passed along with the new value.
            newRenderingState.LiveViewport?.LiveViewport.SetAreLiveUpdatesRequested(_eventQueue,
                newRenderingState.AreLiveUpdatesRequested);

            // The message follows the value just stored, so a request that was off becomes on and
            // prints the switched-on text.
            RhinoApp.WriteLine(newRenderingState.AreLiveUpdatesRequested
                ? Localization.Commands.LiveUpdates_SwitchedOn
                : Localization.Commands.LiveUpdates_SwitchedOff);

            return Result.Success;
        }
    }
}
