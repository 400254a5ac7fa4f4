using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

// the parameters a performance-tree mutation puts in front of the operator, used when another editor's write
// lands on a stage this editor is holding - the ownership warning, the open edit clearance dialog, the
// settled resolution. PerformanceShowMutations must implement.
// Mutations without it - the remaining program metadata ones, bank metadata, avf presence, oscillation - are the
// same slot in every show, and a dialog about them would ring at all hours without ever being about anything.
public interface IPerformanceShowMutation : IShowMutation
{
    /// <summary>
    /// The attribute keys this mutation writes; the ownership checks compare these keys.
    /// </summary>
    IEnumerable<AttributeKey> Touches { get; }
}
