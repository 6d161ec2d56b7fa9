using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	public class EltadorStartCommand : EltadorCommonCommand
	{
		private readonly Rendering.RhinoRenderingSync _renderingSync;
		private readonly Rendering.CurrentRenderingStateProvider _renderingStateProvider;

		public EltadorStartCommand(Rendering.RhinoRenderingSync renderingSync, Rendering.CurrentRenderingStateProvider renderingStateProvider)
		{
			_renderingSync = renderingSync;
			_renderingStateProvider = renderingStateProvider;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			var state = _renderingStateProvider.CurrentState;
			return
				!state.IsRunning
				? _renderingSync.RequestStartRendererAsync()
				: state.Session.ExecuteFullExportOnActiveDocumentAsync();
		}

		public override string EnglishName { get; } = "EltadorStartCommand";
	}
}
