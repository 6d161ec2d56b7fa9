// Stand-in renderer's output (part of the RemoteCadConsumer stand-in): lines on standard output prefixed "renderer:",
// a group of lines written in one piece so that other threads' lines do not interleave.
using System.Globalization;
using GlmSharp;

namespace Eltador.Cad.Remote;

internal static class RendererOutput
{
    private const string Prefix = "renderer: ";

    public static void Write(string line) => Console.Out.WriteLine(Prefix + line);

    public static void Write(IEnumerable<string> lines) =>
        Console.Out.Write(string.Concat(lines.Select(line => Prefix + line + Environment.NewLine)));

    public static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    public static string Format(dvec3 v) => $"({Format(v.x)}, {Format(v.y)}, {Format(v.z)})";
}
