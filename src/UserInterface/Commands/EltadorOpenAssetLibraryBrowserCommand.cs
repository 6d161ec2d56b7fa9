/*
 * Opens the asset library browser by delegating to the injected assets object and handing back its
 * task.
 */
using System.Threading.Tasks;
using Eltador.Rhino.Plugin.Assets;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EltadorOpenAssetLibraryBrowserCommand : EltadorCommonCommand
    {
        private readonly RhinoAssets _assets;

        public EltadorOpenAssetLibraryBrowserCommand(RhinoAssets assets, ILogger logger)
            : base(logger)
        {
            _assets = assets;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            // The command finishes with whatever task the open request returns.
            return _assets.RequestOpenAssetLibraryAsync();
        }

        public override string EnglishName => nameof(EltadorOpenAssetLibraryBrowserCommand);
    }
}
