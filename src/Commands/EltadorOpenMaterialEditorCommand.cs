/*
 * Command that asks RhinoMaterials to open the material editor. EltadorCommonCommand runs it in
 * the background, so the command returns Success before the request finishes.
 */
using System.Threading.Tasks;
using Eltador.Rhino.Plugin.Materials;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	public class EltadorOpenMaterialEditorCommand : EltadorCommonCommand
	{
		private readonly RhinoMaterials _materials;

		public EltadorOpenMaterialEditorCommand(RhinoMaterials materials)
		{
			_materials = materials;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			return _materials.RequestOpenMaterialEditorAsync();
		}

		public override string EnglishName { get; } = "EltadorOpenMaterialEditorCommand";
	}
}
