using Xunit;

namespace RALBENOR.Tests.Utils;

/// <summary>
/// Tests that keep the CPU busy for a while (key derivation, EF model building, beat analysis,
/// real-time audio) run alone, so they do not skew the timing tests of other collections.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CpuHeavyCollection
{
    public const string Name = "Utils CPU-heavy";
}
