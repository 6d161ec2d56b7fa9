using GlmSharp;
using Rhino.DocObjects;
using Rhino.Render;
using Material = Rhino.DocObjects.Material;

namespace Eltador.Rhino.Plugin.Materials
{
	public abstract class RenderMaterialFieldDefinition
	{
		public abstract string Name { get; }
		public abstract string InternalName { get; }

		public abstract void AddWithDefaultValue(EltadorRenderMaterial material);

		public abstract object GetValue(EltadorRenderMaterial material);

		public abstract void SetValue(EltadorRenderMaterial material, object value);
	}
}
