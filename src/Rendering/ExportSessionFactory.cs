/*
 * Creates one ChangeQueueExportSession per call through the Unity container, overriding the
 * RhinoDocument dependency with the document passed in so each session observes its own document.
 */
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.RenderingSync;
using Unity;
using Unity.Resolution;

namespace Eltador.Rhino.Plugin.Rendering
{
    public class ExportSessionFactory : IExportSessionFactory
    {
        private readonly IUnityContainer _container;

        public ExportSessionFactory(IUnityContainer container)
        {
            _container = container;
        }

        public IExportSession Create(RhinoDocument observedDocument)
        {
            return _container.Resolve<ChangeQueueExportSession>(new DependencyOverride<RhinoDocument>(observedDocument));
        }
    }
}
