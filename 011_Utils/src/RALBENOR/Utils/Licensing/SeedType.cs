namespace RALBENOR.Utils.Licensing;

/// <summary>
/// Which licence seed <see cref="ISeedStore.Reconstruct"/> rebuilds: the primary seed opens the
/// limits the licence gate shows, the required seed the limits the merge kernel expects.
/// </summary>
public enum SeedType
{
    Primary,
    Required
}
