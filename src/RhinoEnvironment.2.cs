using System;
using System.Threading.Tasks;
using Eltador.Cad;
using Rhino;

namespace Eltador.Rhino.Plugin
{
    public class RhinoEnvironment : ICadEnvironment
    {
        private readonly ICadDispatcher _cadDispatcher;
        private readonly IntPtr _hostWindowHandle;

        public RhinoEnvironment(ICadDispatcher cadDispatcher)
        {
            _cadDispatcher = cadDispatcher;

            _hostWindowHandle = RhinoApp.MainWindowHandle();
        }

        public string HostName => "Rhino";

        public string HostVersion => $"Rhino {RhinoApp.ExeVersion} SR {RhinoApp.ExeServiceRelease} ({RhinoApp.Version})";

        public IntPtr GetHostWindowHandle()
        {
            return _hostWindowHandle;
        }

        public event EventHandler BlockedApiAccessDetected;
        public event EventHandler ApiAccessAvailable;
        public Task ExecuteNopInApiContextAsync()
        {
            return _cadDispatcher.InvokeAsync(() => { });
        }
    }
}
