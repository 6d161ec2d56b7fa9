// Stand-in for the product's process service (Eltador.Execution.EltadorProcessStartInfoProvider); the plug-in only registers it.
namespace Eltador.Execution;

public class EltadorProcessStartInfoProvider : IProcessStartInfoProvider
{
}
