/*
 * Exports one document into a world and reports later changes of its camera, world, sun, section
 * planes and view as diff events. Disposing it ends the observation.
 */
using System;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Materials;
using Eltador.Rhino.Plugin.Views;
using Material = Eltador.Cad.Materials.Material;

namespace Eltador.Rhino.Plugin.RenderingSync
{
    public interface IExportSession : IDisposable
    {
        RhinoDocument Document { get; }

        ViewContent ViewContent { get; }

        ViewportContext ViewportContext { get; }

        FlatWorldContext WorldContext { get; }

        event EventHandler<Camera> CameraDiffUpdate;

        event EventHandler<IFlatWorldHandle> ExportedWorldDiffUpdate;

        event EventHandler<SunPosition> SunPositionDiffUpdate;

        event EventHandler<GlobalSectionPlanes> GlobalSectionPlaneDiffUpdate;

        event EventHandler ViewDiffUpdate;

        void Initialize(ISynchronizedExportProgress exportProgress, RhinoView rhinoView);

        void ReplaceMaterial(IRhinoMaterial material, Material data);

        IDisposable OpenDiffAggregationContext();
    }
}
