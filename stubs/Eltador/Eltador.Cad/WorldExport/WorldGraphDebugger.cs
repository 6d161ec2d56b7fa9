// Stand-in for the product's world graph dump (Eltador.WorldExport.WorldGraphDebugger): writes the exported tree of a document
// to the debug log, one line per instance, indented by depth.
using System.Text;
using Microsoft.Extensions.Logging;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;

namespace Eltador.WorldExport;

public interface IWorldGraphDebugger
{
    void DumpCurrentWorldGraph(IFlatWorldHandle world, string documentName);
}

public class WorldGraphDebugger : IWorldGraphDebugger
{
    private readonly ILogger _logger;

    public WorldGraphDebugger(ILogger logger)
    {
        _logger = logger;
    }

    public void DumpCurrentWorldGraph(IFlatWorldHandle world, string documentName)
    {
        if (!_logger.IsEnabled(LogLevel.Debug))
        {
            return;
        }

        var text = new StringBuilder();
        text.AppendLine($"World graph of \"{documentName}\" ({world.World.Materials?.Materials.Count ?? 0} materials):");
        if (world.World.Geometry != null)
        {
            Append(text, world.World.Geometry, 1);
        }

        _logger.LogDebug(text.ToString());
    }

    private static void Append(StringBuilder text, ExportedModelInstance instance, int depth)
    {
        var definition = instance.Definition;
        var content = definition?.Content == null ? string.Empty : $" {definition.Content.GetType().Name}";
        text.Append(' ', depth * 2)
            .AppendLine($"{instance.Id} -> {definition?.Id}{content} front {instance.FrontMaterial} back {instance.BackMaterial}");

        foreach (var subInstance in definition?.SubInstances ?? [])
        {
            Append(text, subInstance, depth + 1);
        }
    }
}
