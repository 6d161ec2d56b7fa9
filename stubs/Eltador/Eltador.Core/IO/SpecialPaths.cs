// Stand-in for the product's well-known folders (Eltador.IO.SpecialPaths): the folders beside the plug-in's assemblies.
namespace Eltador.IO;

public class SpecialPaths : ISpecialPaths
{
    /// <summary>The folder the plug-in's assemblies are installed in (this library ships beside the plug-in).</summary>
    public static string ThisAssemblyDir { get; } = Path.GetDirectoryName(typeof(SpecialPaths).Assembly.Location)!;

    /// <summary>The <c>Resources</c> folder beside the plug-in's assemblies (toolbar icons).</summary>
    public string ResourcesDirectory => Path.Combine(ThisAssemblyDir, "Resources");
}
