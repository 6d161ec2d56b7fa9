// Stand-in for the product's global exception filter contract (Eltador.Bootstrapping.IGlobalEventsFilter).
namespace Eltador.Bootstrapping;

/// <summary>Decides which exceptions reported by process-wide events (unhandled, unobserved task) are not logged.</summary>
public interface IGlobalEventsFilter
{
    bool ShouldIgnore(Exception exception);
}
