using RALBENOR.Data.Models.Licensing;

namespace RALBENOR.Utils.Licensing;

/// <summary>The encrypted on-disk cache of the last entitlement the licence server granted.</summary>
public interface IEntitlementCache
{
    void Save(CachedEntitlement entitlement);

    CachedEntitlement? Load();

    void Clear();
}
