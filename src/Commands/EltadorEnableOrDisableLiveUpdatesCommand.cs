/*
 * Toggles whether live updates are requested, stores the new state, passes the flag to the live
 * viewport when there is one, and prints a localized on or off message.
 */
using Eltador.Localization;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	public class EltadorEnableOrDisableLiveUpdatesCommand : BaseCommand
	{
		private readonly RenderingSync.CurrentRenderingStateProvider _currentRenderingStateProvider;

		public EltadorEnableOrDisableLiveUpdatesCommand(RenderingSync.CurrentRenderingStateProvider currentRenderingStateProvider)
		{
			_currentRenderingStateProvider = currentRenderingStateProvider;
		}

		public override string EnglishName { get; } = "EltadorEnableOrDisableLiveUpdatesCommand";

		protected override Result RunCore(RhinoDoc doc, RunMode mode)
		{
			var state = _currentRenderingStateProvider.CurrentState;

			// The copy keeps every other state field and inverts only this flag.
			var newState = state with { AreLiveUpdatesRequested = !state.AreLiveUpdatesRequested };
			_currentRenderingStateProvider.CurrentState = newState;

			// With no live viewport the call is skipped and only the stored flag changes.
			newState.LiveViewport?.SetAreLiveUpdatesRequested(newState.AreLiveUpdatesRequested);

			RhinoApp.WriteLine(newState.AreLiveUpdatesRequested ? Localization.Commands.LiveUpdates_SwitchedOn : Localization.Commands.LiveUpdates_SwitchedOff);

			return Result.Success;
		}
	}
}
