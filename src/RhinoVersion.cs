/*
 * Checks once per instance whether the running Rhino is at least version 6.0.17269.9391.
 */
using System;
using Rhino;

namespace Eltador.Rhino.Plugin
{
    public class RhinoVersion
    {
        public bool SupportsTextureMappingEvent { get; } = RhinoApp.Version >= new Version(6, 0, 17269, 9391);
    }
}
