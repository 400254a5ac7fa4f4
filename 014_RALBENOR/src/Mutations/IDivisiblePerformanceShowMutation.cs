using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

// A mutation that can be applied to a subset of the channels it targets.
// Only channels whose AttributeKey passes the keep-predicate take the change; the rest keep their current value.
// Used to relay a show-scale performance write down to the fixtures the local master is supervising
public interface IDivisiblePerformanceShowMutation : IPerformanceShowMutation
{
    /// <summary>
    /// Returns a mutation that touches only the keys keeps accepts; the receiver itself is left
    /// unchanged.
    /// </summary>
    IPerformanceShowMutation Only(Func<AttributeKey, bool> keeps);
}
