// Stand-in for the product's dispatch origin (Eltador.Threading.DispatchSource): who asked for dispatched work.
namespace Eltador.Threading;

public enum DispatchSource
{
    /// <summary>The product's own logic. Queued work of this source runs before work of the other sources.</summary>
    Logic,
    Remote,
    PreviewWindow,
    ExternalApi,
}
