// Stand-in for the product's process service (Eltador.Execution.IProcessStartInfoProvider); the plug-in only registers it.
namespace Eltador.Execution;

public interface IProcessStartInfoProvider
{
}
