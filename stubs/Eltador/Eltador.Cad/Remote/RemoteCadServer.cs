// Stand-in for the product's remote bridge server (Eltador.Cad.Remote.RemoteCadServer), which the plug-in only registers;
// the stand-in renderer runs in-process (RemoteCadConsumer), so it is plain.
namespace Eltador.Cad.Remote;

public class RemoteCadServer
{
}
