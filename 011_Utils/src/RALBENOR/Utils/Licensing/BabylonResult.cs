/*
 * Closed result of a validation call: the private constructor allows only the nested Ok, Fail and
 * Unreachable records, so callers can switch over exactly these three, and Ok exposes its verified
 * entitlement's claims.
 */
using RALBENOR.Data.Models.Licensing;

namespace RALBENOR.Utils.Licensing;
public abstract record BabylonResult
{
    private BabylonResult() { }
    public sealed record Ok : BabylonResult
    {
        public Ok(VerifiedEntitlement verified)
        {
            Verified = verified;
        }

        public VerifiedEntitlement Verified { get; }
        public LicenseEntitlement Entitlement => Verified.Claims;
    }
    public sealed record Fail(BabylonError Error) : BabylonResult;
    public sealed record Unreachable(string Reason) : BabylonResult;
}
