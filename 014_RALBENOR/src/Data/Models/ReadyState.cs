/*
 * Update state naming a version; as a record it compares by value.
 */
namespace RALBENOR.Data.Models;

public sealed record ReadyState(string Version) : UpdateState;
