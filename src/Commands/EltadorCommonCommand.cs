using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	public abstract class EltadorCommonCommand : BaseCommand
	{
		protected abstract Task RunCoreAsync(RhinoDoc doc, RunMode mode);

		protected sealed override Result RunCore(RhinoDoc doc, RunMode mode)
		{
			_ = Task.Run(async () => await RunCoreAsync(doc, mode));
			return Result.Success;
		}
	}
}
