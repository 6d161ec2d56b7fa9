// Stand-in for the renderer's live viewport (an ILiveViewport of the renderer): writes a "renderer:" line for everything the
// CAD host gives it (export progress, world, camera, sun, section planes, sync states), and keeps the last world.
using System.Globalization;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using GlmSharp;

namespace Eltador.Cad.Remote;

internal sealed class RendererLiveViewport : ILiveViewport
{
    public void StartExport() => RendererOutput.Write("export started");

    public void ReportProgress(ProgressInfo progress) =>
        RendererOutput.Write($"progress {progress.ProgressPercent}% {progress.Description}");

    public void FinishExport() => RendererOutput.Write("export finished");

    public void InitializeContext(ViewportContext viewportContext, ViewContent viewContent, bool isNewWorld)
    {
        var lines = new List<string>
        {
            $"context: document '{viewportContext.Document?.Name}'" +
            (viewportContext.View is null ? "" : $", view '{viewportContext.View.Name}'") +
            (isNewWorld ? ", new world" : "")
        };
        lines.AddRange(DescribeWorld(World = viewContent.World));
        lines.Add(DescribeCamera(viewContent.Camera));
        lines.Add(DescribeSun(viewContent.SunPosition));
        lines.AddRange(DescribeSectionPlanes(viewContent.GlobalSectionPlanes));
        RendererOutput.Write(lines);
    }

    /// <summary>The world last given, whose contents the renderer's asset library edits.</summary>
    public IFlatWorldHandle? World { get; private set; }

    public void SetWorld(IFlatWorldHandle world) => RendererOutput.Write(DescribeWorld(World = world));

    public void SetCamera(Camera camera) => RendererOutput.Write(DescribeCamera(camera));

    public void SetCameraSyncState(bool isCameraSyncEnabled) =>
        RendererOutput.Write($"camera sync {(isCameraSyncEnabled ? "on" : "off")}");

    public void SetAreLiveUpdatesRequested(bool areLiveUpdatesRequested) =>
        RendererOutput.Write($"live updates {(areLiveUpdatesRequested ? "requested" : "not requested")}");

    public void SetGlobalSectionPlanes(GlobalSectionPlanes globalSectionPlanes) =>
        RendererOutput.Write(DescribeSectionPlanes(globalSectionPlanes));

    public void SetSunPosition(SunPosition sunPosition) => RendererOutput.Write(DescribeSun(sunPosition));

    /// <summary>
    /// The tree is walked from the root; a definition placed by several instances is listed (and entered) once.
    /// </summary>
    private static IEnumerable<string> DescribeWorld(IFlatWorldHandle? handle)
    {
        var world = handle?.World;
        if (world?.Geometry is null)
            return ["world: empty"];

        var instances = new List<ExportedModelInstance>();
        var definitions = new List<ExportedModelDefinition>();
        var seenDefinitions = new HashSet<ExportId>();
        Collect(world.Geometry);

        var materials = world.Materials?.Materials.OrderBy(x => x.Key.ToString(), StringComparer.Ordinal).ToList()
            ?? new List<KeyValuePair<ExportId, Material>>();
        var lights = handle!.Contents.Where(x => x.Content is ExportedLight).ToList();

        var lines = new List<string>
        {
            $"world: {definitions.Count} definitions, {instances.Count} instances, {materials.Count} materials, {lights.Count} lights"
        };
        lines.AddRange(definitions.Select(d =>
            $"  definition {d.Id}: {DescribeContent(d.Content)}, {d.SubInstances.Length} sub-instances"));
        lines.AddRange(instances.Select(i =>
            $"  instance {i.Id} of {i.Definition?.Id} at {Format(i.Transformation.Column3.xyz)}" +
            (i.IsVisible && i.IsLayerVisible ? "" : " hidden") +
            (string.IsNullOrEmpty(i.LayerName) ? "" : $" layer '{i.LayerName}'") +
            (i.FrontMaterial == ExportId.Empty ? "" : $" material {i.FrontMaterial}")));
        lines.AddRange(materials.Select(m => $"  material {m.Key}: {DescribeMaterial(m.Value)}"));
        lines.AddRange(lights.Select(l =>
        {
            var light = (ExportedLight)l.Content;
            return $"  light '{light.Name}' {TypeName(light, "Exported")} intensity {Format(light.Intensity)} " +
                $"colour {Format(light.Color)} at {Format(l.Transformation.Column3.xyz)}";
        }));
        return lines;

        void Collect(ExportedModelInstance instance)
        {
            instances.Add(instance);
            var definition = instance.Definition;
            if (definition is null || !seenDefinitions.Add(definition.Id))
                return;

            definitions.Add(definition);
            foreach (var subInstance in definition.SubInstances)
                Collect(subInstance);
        }
    }

    private static string DescribeContent(ExportedContent? content) => content switch
    {
        null => "group",
        ExportedGeometry geometry =>
            $"geometry {geometry.Faces.Length} faces, {geometry.Faces.Sum(f => f.TriangleIndices.Length / 3)} triangles",
        ExportedAsset asset => $"asset {asset.Id} ({asset.Source})",
        ExportedLight light => $"light '{light.Name}'",
        _ => TypeName(content, "Exported")
    };

    internal static string DescribeMaterial(Material material)
    {
        var colour = material switch
        {
            WaterMaterial water => $"colour {Format(water.WaterColor)}",
            _ => DescribeAlbedo(material switch
            {
                DefaultMaterial m => m.Albedo,
                GrassMaterial m => m.Albedo,
                FoliageMaterial m => m.Albedo,
                ClearcoatMaterial m => m.Albedo,
                CarpetMaterial m => m.Albedo,
                SelfIlluminatedMaterial m => m.Albedo,
                GlassMaterial m => m.Albedo,
                _ => null
            })
        };
        return $"'{material.Name}' {TypeName(material, suffix: "Material")} {colour}";
    }

    private static string DescribeAlbedo(AlbedoSettings? albedo) => albedo switch
    {
        ColoredTextureAlbedoSettings coloredTexture => $"colour {Format(coloredTexture.Color)} with texture {TextureFile(coloredTexture.Texture)}",
        TextureAlbedoSettings texture => $"texture {TextureFile(texture.Texture)} tinted {Format(texture.TintColor)}",
        ColorAlbedoSettings color => $"colour {Format(color.Color)}",
        _ => "no albedo"
    };

    private static string TextureFile(Texture texture) =>
        texture is ImageTexture { ImageSource: FilepathTextureSource file } ? $"'{Path.GetFileName(file.Filepath)}'" : texture is null ? "(none)" : TypeName(texture, suffix: "Texture");

    internal static string DescribeCamera(Camera? camera) => camera switch
    {
        PerspectiveCamera perspective =>
            $"camera: perspective at {Format(perspective.Position)} orientation {Format(perspective.Orientation)}" +
            (perspective.FieldOfView is null ? "" :
                $" field of view {Format(Degrees(perspective.FieldOfView.Angle))}° {perspective.FieldOfView.Orientation}") +
            (perspective.IsTwoPointPerspective ? " two-point" : ""),
        OrthogonalCamera orthogonal =>
            $"camera: orthogonal at {Format(orthogonal.Position)} orientation {Format(orthogonal.Orientation)} " +
            $"window {Format(orthogonal.OrthoWindow)}",
        null => "camera: none",
        _ => $"camera: {camera.GetType().Name}"
    };

    private static string DescribeSun(SunPosition? sun) => sun switch
    {
        ExplicitSunPosition explicitSun =>
            $"sun: azimuth {Format(Degrees(explicitSun.Azimuth))}° altitude {Format(Degrees(explicitSun.Altitude))}°",
        PlaceAndTimeSunPosition placeAndTime =>
            $"sun: latitude {Format(Degrees(placeAndTime.GeoLocation.Latitude))}° " +
            $"longitude {Format(Degrees(placeAndTime.GeoLocation.Longitude))}° " +
            $"north {Format(Degrees(placeAndTime.GeoLocation.NorthAngle))}° " +
            $"at {placeAndTime.LocalTime.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture)}",
        null => "sun: none",
        _ => $"sun: {sun.GetType().Name}"
    };

    private static IEnumerable<string> DescribeSectionPlanes(GlobalSectionPlanes? sectionPlanes)
    {
        var planes = sectionPlanes?.SectionPlanes ?? [];
        return new[] { $"section planes: {planes.Length}" }
            .Concat(planes.Select(p => $"  normal {Format(p.xyz)} distance {Format(p.w)}"));
    }

    private static string TypeName(object value, string prefix = "", string suffix = "")
    {
        var name = value.GetType().Name;
        if (prefix.Length > 0 && name.StartsWith(prefix, StringComparison.Ordinal) && name.Length > prefix.Length)
            name = name.Substring(prefix.Length);
        if (suffix.Length > 0 && name.EndsWith(suffix, StringComparison.Ordinal) && name.Length > suffix.Length)
            name = name.Substring(0, name.Length - suffix.Length);
        return name;
    }

    private static double Degrees(double radians) => radians * 180 / Math.PI;

    private static string Format(double value) => RendererOutput.Format(value);

    private static string Format(dvec3 v) => RendererOutput.Format(v);

    private static string Format(dvec4 v) => $"({Format(v.x)}, {Format(v.y)}, {Format(v.z)}, {Format(v.w)})";

    private static string Format(dquat q) => $"({Format(q.x)}, {Format(q.y)}, {Format(q.z)}, {Format(q.w)})";
}
