/*
 * Holds the changes collected for one Rhino document. Objects, instance definitions, lights,
 * render materials and layers each have their own RhinoTransactionPart that nets out adds,
 * modifies and deletes by Guid. Material assignments are kept separately, keyed by Guid.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.RenderingSync;

public class RhinoTransaction
{
    public global::Rhino.RhinoDoc Document { get; set; }
    public RhinoTransactionPart<RhinoObject> Objects { get; } = new();
    public RhinoTransactionPart<InstanceDefinition> Definitions { get; } = new();
    public RhinoTransactionPart<LightObject> Lights { get; } = new();
    public RhinoTransactionPart<RenderMaterial> RenderMaterials { get; } = new();
    public RhinoTransactionPart<Layer> Layers { get; } = new();
    
    public Dictionary<Guid, RenderMaterial> MaterialAssignments { get; } = new();
}
