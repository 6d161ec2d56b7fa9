/*
 * Command that requests the general settings dialog. EltadorCommonCommand starts the request on
 * the thread pool and logs and displays any exception it throws.
 */
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	using Eltador.Rhino.Plugin.UserInterface;

	public class EltadorOpenGeneralSettingsCommand : EltadorCommonCommand
	{
		private readonly RhinoSettings _settings;

		public EltadorOpenGeneralSettingsCommand(RhinoSettings settings)
		{
			_settings = settings;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			return _settings.RequestOpenSettingsDialogAsync();
		}

		public override string EnglishName { get; } = "EltadorOpenGeneralSettingsCommand";
	}
}
