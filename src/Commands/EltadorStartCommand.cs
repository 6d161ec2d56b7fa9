/*
 * Command with two roles. When no rendering session is running it asks the rendering sync to start
 * the renderer; otherwise it exports the viewport to the current session.
 */
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	public class EltadorStartCommand : EltadorCommonCommand
	{
		private readonly RenderingSync.RhinoRenderingSync _renderingSync;
		private readonly RenderingSync.CurrentRenderingStateProvider _renderingStateProvider;

		public EltadorStartCommand(RenderingSync.RhinoRenderingSync renderingSync, RenderingSync.CurrentRenderingStateProvider renderingStateProvider)
		{
			_renderingSync = renderingSync;
			_renderingStateProvider = renderingStateProvider;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			// The state is read once, so IsRunning and Session come from the same object.
			var state = _renderingStateProvider.CurrentState;
			return
				!state.IsRunning
				? _renderingSync.RequestStartRendererAsync()
				: state.Session.ExportViewportAsync();
		}

		public override string EnglishName { get; } = "EltadorStartCommand";
	}
}
