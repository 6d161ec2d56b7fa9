/*
 * Command that asks RhinoMaterials to open the material library. EltadorCommonCommand starts it on
 * the thread pool and turns any exception into a logged error message.
 */
using System.Threading.Tasks;
using Eltador.Rhino.Plugin.Materials;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	public class EltadorOpenMaterialLibraryCommand : EltadorCommonCommand
	{
		private readonly RhinoMaterials _materials;

		public EltadorOpenMaterialLibraryCommand(RhinoMaterials materials)
		{
			_materials = materials;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			return _materials.RequestOpenMaterialLibraryAsync();
		}

		public override string EnglishName { get; } = "EltadorOpenMaterialLibraryCommand";
	}
}
