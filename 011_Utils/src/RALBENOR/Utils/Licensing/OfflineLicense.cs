/*
 * Models a license held as JSON. It carries the voucher, customer email, expiry text, a flag for
 * working past expiry, the bound hardware id, a management link and a type. FromJson and ToJson
 * round-trip it through JsonSettings.Settings.
 */
using Newtonsoft.Json;

namespace RALBENOR.Utils.Licensing
{
    public class OfflineLicense
    {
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

        /// <summary>
        /// Held as plain text; nothing here parses or checks it, so any format found in the JSON is
        /// accepted.
        /// </summary>
        [JsonProperty("expiration_date")]
        public string ExpirationDate
        {
            get => _expirationDate;
            set => _expirationDate = value;
        }

        private string _expirationDate = string.Empty;

        /// <summary>
        /// Defaults to false when the key is missing from the JSON.
        /// </summary>
        [JsonProperty("keep_working_after_expiration_date")]
        public bool KeepWorkingAfterExpirationDate
        {
            get => _keepWorkingAfterExpirationDate;
            set => _keepWorkingAfterExpirationDate = value;
        }

        private bool _keepWorkingAfterExpirationDate;

        [JsonProperty("hardware_id")]
        public string HardwareId { get => _hardwareId; set => _hardwareId = value; }

        private string _hardwareId = string.Empty;

        [JsonProperty("manage_link")]
        public string ManageLink
        {
            get => _manageLink; set => _manageLink = value;
        }

        private string _manageLink = string.Empty;

        /// <summary>
        /// The wire key is spelled licence_type while the property is LicenseType; changing the key
        /// string would stop existing license text from filling this value.
        /// </summary>
        [JsonProperty("licence_type")]
        public string LicenseType
        {
            get => _licenseType;
            set => _licenseType = value;
        }

        private string _licenseType = string.Empty;

        public static OfflineLicense FromJson(string license) => JsonConvert.DeserializeObject<OfflineLicense>(license, JsonSettings.Settings);
        
        public static string ToJson(OfflineLicense license) => JsonConvert.SerializeObject(license, JsonSettings.Settings);
    }
}
