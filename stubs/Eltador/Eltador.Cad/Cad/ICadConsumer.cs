// Stand-in for the product's consumer contract (Eltador.Cad.ICadConsumer): the renderer side that receives the host's ICad.
namespace Eltador.Cad;

public interface ICadConsumer
{
    Task StartupAsync(ICad cad);

    Task ShutdownAsync(ConsumerShutdownReason reason);
}

public enum ConsumerShutdownReason
{
    HostShutdown
}
