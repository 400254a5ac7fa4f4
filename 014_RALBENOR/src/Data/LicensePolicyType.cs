namespace RALBENOR.Data;

/// <summary>
/// The policy of a stored licence. A new licence is a Demo licence.
/// </summary>
public enum LicensePolicyType
{
    Demo,
    Full,
    GAP,
    Intro,
}
