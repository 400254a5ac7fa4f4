/// <summary>
/// Returns one fixed constant string through GetSecret, with no state or lookup.
/// </summary>
internal static class SecretProvider
{
    private const string Secret = "<SECRET_PLACEHOLDER>";

    internal static string GetSecret()
    {
        return Secret;
    }
}
