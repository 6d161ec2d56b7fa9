// Stand-in for the product's old assembly helper (Eltador.AssemblyExtensions.GetFilePath): the path of the file an assembly was loaded from, which the old root ToolbarDeployment reads the shipped .rui beside.
using System.Reflection;

namespace Eltador;

public static class AssemblyExtensions
{
    public static string GetFilePath(this Assembly assembly)
    {
        return assembly.Location;
    }
}
