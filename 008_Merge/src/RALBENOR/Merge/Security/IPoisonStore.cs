/*
 * Store that records poison events by source and returns a double reading per target, plus a clean
 * flag.
 */
namespace RALBENOR.Merge.Security;

public interface IPoisonStore
{
    void Poison(PoisonSource source);
    double Read(PoisonTarget target);
    bool IsClean { get; }
}
