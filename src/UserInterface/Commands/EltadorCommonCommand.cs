/*
 * Abstract base for the add-in's asynchronous commands: each subclass hands its work back as a
 * Task from RunCoreAsync.
 */
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public abstract class EltadorCommonCommand : BaseCommand
    {
        protected EltadorCommonCommand(ILogger logger)
            : base(logger)
        {
        }

        protected abstract Task RunCoreAsync(RhinoDoc doc, RunMode mode);

        protected sealed override Result RunCore(RhinoDoc doc, RunMode mode)
        {
            _ = Task.Run(async () => await RunCoreAsync(doc, mode));
            return Result.Success;
        }
    }
}
