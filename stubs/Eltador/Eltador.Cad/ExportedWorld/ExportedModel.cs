// Stand-in for the product's exported scene tree (Eltador.Cad.ExportedWorld): instances place definitions with a transformation
// and materials; a definition holds sub-instances and optionally one content (geometry, asset or light).
using Eltador.Cad.Assets;
using GlmSharp;

namespace Eltador.Cad.ExportedWorld;

public record ExportedModelInstance
{
    public ExportId Id { get; init; }
    public ExportedModelDefinition Definition { get; init; }

    /// <summary>From the definition's frame into the parent's frame.</summary>
    public dmat4 Transformation { get; init; } = dmat4.Identity;

    public bool IsVisible { get; init; }
    public bool IsLayerVisible { get; init; }
    public bool IsReadonly { get; init; }
    public ExportId FrontMaterial { get; init; }
    public ExportId BackMaterial { get; init; }
    public string[] SceneHierarchyPath { get; init; } = [];
    public string[] PersistentId { get; init; } = [];
    public ExportId GroupId { get; init; }
    public string LayerName { get; init; } = string.Empty;
    public string AssetParametricOptionsData { get; init; } = string.Empty;
}

public record ExportedModelDefinition
{
    public ExportId Id { get; init; }
    public ExportedModelInstance[] SubInstances { get; init; } = [];
    public ExportedContent? Content { get; init; }
}

public abstract record ExportedContent;

/// <summary>An asset of the renderer's library, placed by reference.</summary>
public record ExportedAsset : ExportedContent
{
    public Guid Id { get; init; }
    public AssetSourceType Source { get; init; }
}

public record ExportedGeometry : ExportedContent
{
    public ExportedFace[] Faces { get; init; } = [];
}

/// <summary>A triangle mesh; TriangleIndices holds three point indices per triangle.</summary>
public record ExportedFace
{
    public ExportId Id { get; init; }
    public ExportId MaterialFront { get; init; }
    public ExportId MaterialBack { get; init; }
    public vec3[] Points { get; init; } = [];
    public vec3[] Normals { get; init; } = [];
    public vec2[] UvsFront { get; init; } = [];
    public int[] TriangleIndices { get; init; } = [];
    public bool IsVisible { get; init; }
    public bool IsLayerVisible { get; init; }
}
