/*
 * Describes the host as Rhino, with a version built from RhinoApp's executable version, service
 * release and full version. Also offers a task that runs an empty action through the CAD
 * dispatcher.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;
using Rhino;

namespace Eltador.Rhino.Plugin
{
    public sealed partial class RhinoEnvironment : ICadEnvironment
    {
        public string HostName => "Rhino";

        public string HostVersion => $"Rhino {RhinoApp.ExeVersion} SR {RhinoApp.ExeServiceRelease} ({RhinoApp.Version})";

        public event EventHandler BlockedApiAccessDetected;
        public event EventHandler ApiAccessAvailable;
        public Task ExecuteNopInApiContextAsync()
        {
            return _cadDispatcher.InvokeAsync(() => { });
        }
    }
}
