// Stand-in for the product's process service (Eltador.Execution.IProcessProvider); the plug-in only registers it.
namespace Eltador.Execution;

public interface IProcessProvider
{
}
