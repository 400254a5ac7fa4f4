using RALBENOR.Data.Models.Licensing;

namespace RALBENOR.Utils.Licensing;

/// <summary>
/// The entitlement claims of a licence-server answer, as the client accepted them. Only
/// <see cref="FromUnverifiedResponse"/> makes one: the answer is taken as the server sent it over
/// TLS, without a signature of its own.
/// </summary>
public sealed class VerifiedEntitlement
{
    private VerifiedEntitlement(LicenseEntitlement claims)
    {
        Claims = claims;
    }

    /// <summary>The entitlement claims.</summary>
    public LicenseEntitlement Claims { get; }

    /// <summary>Wraps the claims of a server answer that carries no signature.</summary>
    public static VerifiedEntitlement FromUnverifiedResponse(LicenseEntitlement claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        return new VerifiedEntitlement(claims);
    }
}
