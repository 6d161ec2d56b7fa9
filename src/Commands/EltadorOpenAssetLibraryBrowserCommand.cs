/*
 * Command that asks RhinoAssets to open the asset library. Rhino receives Success at once while
 * EltadorCommonCommand runs the request in the background.
 */
using System.Threading.Tasks;
using Eltador.Rhino.Plugin.Assets;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	public class EltadorOpenAssetLibraryBrowserCommand : EltadorCommonCommand
	{
		private readonly RhinoAssets _assets;

		public EltadorOpenAssetLibraryBrowserCommand(RhinoAssets assets)
		{
			_assets = assets;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			return _assets.RequestOpenAssetLibraryAsync();
		}

		public override string EnglishName { get; } = "EltadorOpenAssetLibraryBrowserCommand";
	}
}
