// Stand-in for the product's environment facts (Eltador.EnvironmentSettings): the operating system the plug-in runs on.
using System.Runtime.InteropServices;

namespace Eltador;

public static class EnvironmentSettings
{
    public static bool IsMacOs { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
}
