// Stand-in for the product's exported world (Eltador.Cad.ExportedWorld.ExportedWorld and WorldGraphMaterials): the scene tree
// and a snapshot of the materials its instances and faces refer to.
using Eltador.Cad.Materials;

namespace Eltador.Cad.ExportedWorld;

public class ExportedWorld
{
    public ExportedModelInstance Geometry { get; init; }
    public WorldGraphMaterials Materials { get; init; }
}

public class WorldGraphMaterials
{
    public WorldGraphMaterials(IDictionary<ExportId, Material> materials)
    {
        Materials = new Dictionary<ExportId, Material>(materials);
    }

    public IReadOnlyDictionary<ExportId, Material> Materials { get; }
}
