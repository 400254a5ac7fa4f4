/*
 * Update state with a perpetual-earned flag and an optional version, null by default.
 */
namespace RALBENOR.Data.Models;

public sealed record UpdateNotEntitledState(bool PerpetualEarned, string? PerpetualVersion = null) : UpdateState;
