/*
 * Toggles camera sync in the shared rendering state and echoes the new value to the Rhino command
 * line.
 */
using Eltador.Localization;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	public class EltadorEnableOrDisableCameraSyncCommand : BaseCommand
	{
		private readonly RenderingSync.CurrentRenderingStateProvider _currentRenderingStateProvider;

		public EltadorEnableOrDisableCameraSyncCommand(RenderingSync.CurrentRenderingStateProvider currentRenderingStateProvider)
		{
			_currentRenderingStateProvider = currentRenderingStateProvider;
		}

		public override string EnglishName { get; } = "EltadorEnableOrDisableCameraSyncCommand";

		protected override Result RunCore(RhinoDoc doc, RunMode mode)
		{
			var state = _currentRenderingStateProvider.CurrentState;

			// The with-expression builds a copy with only this flag inverted, for example true
			// becomes false while the other fields carry over. The assignment below is what stores
			// the change.
			var newState = state with { IsCameraSyncEnabled = !state.IsCameraSyncEnabled };
			_currentRenderingStateProvider.CurrentState = newState;

			RhinoApp.WriteLine($"{Localization.Commands.CameraSync_Title}: {newState.IsCameraSyncEnabled}");

			return Result.Success;
		}
	}
}
