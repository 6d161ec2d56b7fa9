// Stand-in for the product's process service (Eltador.Execution.ProcessProvider); the plug-in only registers it.
namespace Eltador.Execution;

public class ProcessProvider : IProcessProvider
{
}
