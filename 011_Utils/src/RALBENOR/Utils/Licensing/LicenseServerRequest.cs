/*
 * Defines the Json.NET shapes exchanged with the license server: the timestamps of a license key,
 * and request bodies carrying hardware id, voucher, email and credentials under snake_case JSON
 * names. Each string member is backed by a field initialised to empty, so an unset member
 * serializes as an empty string rather than null. The ToJson and FromJson helpers all use
 * JsonSettings.Settings, so any change to those settings changes what goes over the wire.
 */
using Newtonsoft.Json;

namespace RALBENOR.Utils.Licensing
{

    public class LicenseKey
    {
        /// <summary>
        /// These are public fields, not properties; the JsonProperty attributes make Json.NET read
        /// and write them under these names.
        /// </summary>
        [JsonProperty("time_local")]
        public System.DateTimeOffset TimeLocal;

        [JsonProperty("time_server")]
        public System.DateTimeOffset TimeServer;

        [JsonProperty("expiry")]
        public System.DateTimeOffset Expiry;

        /// <summary>
        /// Returns null when the text is the JSON literal null; malformed JSON throws.
        /// </summary>
        public static LicenseKey? FromJson(string json) => JsonConvert.DeserializeObject<LicenseKey>(json, JsonSettings.Settings);

        public static string ToJson(LicenseKey key) => JsonConvert.SerializeObject(key, JsonSettings.Settings);
    }

    /// <summary>
    /// Carries the same wire members as LicenseRequest, minus user_name and access_ip.
    /// </summary>
    public class FemuRequest
    {
        [JsonProperty("bearer")]
        public string Bearer { get => _bearer; set => _bearer = value; }

        private string _bearer = string.Empty;

        [JsonProperty("hardware_id")]
        public string HardwareId { get => _hardwareId; set => _hardwareId = value; }

        private string _hardwareId = string.Empty;

        [JsonProperty("voucher_code")]
        public string VoucherCode
        {
            get => _voucherCode;
            set => _voucherCode = value;
        }

        private string _voucherCode = string.Empty;

        [JsonProperty("customer_email")]
        public string CustomerEmail
        {
            get => _customerEmail;
            set => _customerEmail = value;
        }

        private string _customerEmail = string.Empty;

        public static string ToJson(FemuRequest licenseRequest) => JsonConvert.SerializeObject(licenseRequest, JsonSettings.Settings);
    }

    /// <summary>
    /// Has no ToJson of its own; LicenseSerializer passes it straight to JsonConvert with the same
    /// shared settings.
    /// </summary>
    public sealed class ValidateUserRequest
    {
        [JsonProperty("hardware_id")]
        public string HardwareId { get => _hardwareId; set => _hardwareId = value; }

        private string _hardwareId = string.Empty;

        [JsonProperty("customer_email")]
        public string CustomerEmail { get => _customerEmail; set => _customerEmail = value; }

        private string _customerEmail = string.Empty;

        [JsonProperty("password")]
        public string Password { get => _password; set => _password = value; }

        private string _password = string.Empty;
    }

    /// <summary>
    /// The JsonProperty name strings are the wire contract: renaming a C# property is harmless, but
    /// changing a name string changes what the server receives.
    /// </summary>
    public class LicenseRequest
    {

        [JsonProperty("bearer")]
        public string Bearer { get => _bearer; set => _bearer = value; }

        private string _bearer = string.Empty;

        [JsonProperty("hardware_id")]
        public string HardwareId { get => _hardwareId; set => _hardwareId = value; }

        private string _hardwareId = string.Empty;

        [JsonProperty("voucher_code")]
        public string VoucherCode
        {
            get => _voucherCode;
            set => _voucherCode = value;
        }

        private string _voucherCode = string.Empty;

        [JsonProperty("customer_email")]
        public string CustomerEmail
        {
            get => _customerEmail;
            set => _customerEmail = value;
        }

        private string _customerEmail = string.Empty;

        [JsonProperty("user_name")]
        public string UserName
        {
            get => _userName;
            set => _userName = value;
        }

        private string _userName = string.Empty;

        [JsonProperty("access_ip")]
        public string AccessIp
        {
            get => _accessIp;
            set => _accessIp = value;
        }

        private string _accessIp = string.Empty;

        public static string ToJson(LicenseRequest licenseRequest) => JsonConvert.SerializeObject(licenseRequest, JsonSettings.Settings);
    }
}
