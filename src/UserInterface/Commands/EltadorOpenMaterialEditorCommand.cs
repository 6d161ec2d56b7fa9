/*
 * Opens the material editor by delegating to the injected materials object and handing back the
 * task of that request.
 */
using System.Threading.Tasks;
using Eltador.Rhino.Plugin.Materials;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EltadorOpenMaterialEditorCommand : EltadorCommonCommand
    {
        private readonly RhinoMaterials _materials;

        public EltadorOpenMaterialEditorCommand(RhinoMaterials materials, ILogger logger)
            : base(logger)
        {
            _materials = materials;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            // The command's task is the editor request's task.
            return _materials.RequestOpenMaterialEditorAsync();
        }

        public override string EnglishName => nameof(EltadorOpenMaterialEditorCommand);
    }
}
