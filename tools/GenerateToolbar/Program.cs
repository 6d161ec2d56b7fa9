// Writes the Rhino 8 toolbar that ToolbarGenerator builds to the file named by the first argument.
using System.Runtime.InteropServices;
using Eltador.Rhino.Plugin.UserInterface;

new ToolbarGenerator(8, RuntimeInformation.IsOSPlatform(OSPlatform.OSX)).GenerateXmlToolbar().Save(args[0]);
