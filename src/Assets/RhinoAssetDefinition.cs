/*
 * An asset's block definition in a Rhino document: the asset's id and source, and the index of the
 * definition in the document's instance definition table.
 */
using System;
using Eltador.Cad.Assets;

namespace Eltador.Rhino.Plugin.Assets
{
    public record RhinoAssetDefinition(Guid AssetId, AssetSourceType AssetSource, int DefinitionTableIndex);
}
