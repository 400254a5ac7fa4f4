/*
 * Read-only bundle of a poison store, counts, expected limits and seed-store status for consumers
 * to compare against.
 */
namespace RALBENOR.Merge.Security;

public interface ISecurityContext
{
    IPoisonStore PoisonStore { get; }
    int PatchedUniverseCount { get; }
    int ExpectedMaxUniverses { get; }
    int ExpectedMaxVstChannels { get; }
    int ExpectedCanUseMidi { get; }
    int ExpectedAllowedManufacturerCount { get; }
    bool IsSeedStoreInitialized { get; }
    int SeedFragmentCount { get; }
}
