/*
 * Update state for a failure, holding a message key and optional arguments, null by default.
 */
namespace RALBENOR.Data.Models;

public sealed record ErrorState(string MessageKey, object[]? MessageArgs = null) : UpdateState;
