/*
 * Holds license data as settable properties for System.Text.Json. IsExpiring and ExpiryString are
 * ignored, so only Key, Policy, Email, Voucher and Expiry are written.
 */
using System.Text.Json.Serialization;

namespace RALBENOR.Data;

public class License
{
    private bool _isExpiring;
    private string _key;
    private LicensePolicyType _policy;
    private string _email;
    private string _voucher;
    private DateTimeOffset _expiry;

    [JsonIgnore]
    public bool IsExpiring { get => _isExpiring; set => _isExpiring = value; }

    public string Key { get => _key; set => _key = value; }
    public LicensePolicyType Policy { get => _policy; set => _policy = value; }
    public string Email { get => _email; set => _email = value; }
    public string Voucher { get => _voucher; set => _voucher = value; }
    public DateTimeOffset Expiry { get => _expiry; set => _expiry = value; }

    [JsonIgnore]
    public string ExpiryString
    {
        get
        {
            // Uses the round-trip "o" format. The setter parses with DateTimeOffset.Parse, which
            // throws FormatException on unparseable text.
            return Expiry.ToString("o");
        }
        set
        {
            Expiry = DateTimeOffset.Parse(value);
        }
    }


    /// <summary>
    /// The defaults give a Demo policy, a MinValue expiry and empty strings, so no string property
    /// starts null.
    /// </summary>
    public License()
    {
        Key = string.Empty;
        Email = string.Empty;
        Voucher = string.Empty;
        Policy = LicensePolicyType.Demo;
        Expiry = DateTimeOffset.MinValue;
    }
}
