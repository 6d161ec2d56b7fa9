/*
 * A rendering session as the plug-in drives it: started on a document for an export target, and
 * giving access to the current world of its export session.
 */
using System;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using Eltador.Rhino.Plugin.Documents;

namespace Eltador.Rhino.Plugin.RenderingSync;

public interface IRhinoRenderingSession : ICadRenderingSession
{
    IFlatWorldHandle CurrentWorld { get; }

    FlatWorldContext WorldContext { get; }

    void Initialize(RhinoDocument document, ExportTarget exportTarget);

    IDisposable OpenDiffAggregationContext();
}
