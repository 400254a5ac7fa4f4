/*
 * Immutable, value-equal record holding a validated license's expiry, policy, email and
 * identifier.
 */
namespace RALBENOR.Utils.Licensing
{
    using RALBENOR.Data;
    using System;

    public sealed record ValidatedLicense(DateTime ValidTo, LicensePolicyType Policy, string Email, string LicenseId) { }
}
