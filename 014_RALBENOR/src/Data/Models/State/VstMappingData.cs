/*
 * Positional record holding a VST parameter id and an optional name that defaults to null.
 */
namespace RALBENOR.Data.Models.State;

public sealed record VstMappingData(int ParameterId, string? ParameterName = null);
