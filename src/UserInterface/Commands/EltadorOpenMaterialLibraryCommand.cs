/*
 * Opens the material library by delegating to the injected materials object and handing back the
 * task of that request.
 */
using System.Threading.Tasks;
using Eltador.Rhino.Plugin.Materials;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EltadorOpenMaterialLibraryCommand : EltadorCommonCommand
    {
        private readonly RhinoMaterials _materials;

        public EltadorOpenMaterialLibraryCommand(RhinoMaterials materials, ILogger logger)
            : base(logger)
        {
            _materials = materials;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            // The command's task is the library request's task.
            return _materials.RequestOpenMaterialLibraryAsync();
        }

        public override string EnglishName => nameof(EltadorOpenMaterialLibraryCommand);
    }
}
