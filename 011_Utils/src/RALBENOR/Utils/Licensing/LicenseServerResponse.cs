/*
 * Reads the license server's voucher listing, which holds a status code, a success flag and a data
 * array of vouchers. It is parsed with settings private to this class rather than the shared
 * JsonSettings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Globalization;

namespace RALBENOR.Utils.Licensing
{
    public class LicenseServerResponse
    {
        [JsonProperty("status")]
        public int Status;

        [JsonProperty("success")]
        public bool Success;

        [JsonProperty("data")]
        public List<LicenseVoucher>? Vouchers;

        public static LicenseServerResponse FromJson(string json) => JsonConvert.DeserializeObject<LicenseServerResponse>(json, Converter.Settings);

        internal static class Converter
        {
            /// <summary>
            /// DateParseHandling.None keeps date text raw until the ISO converter fills the
            /// DateTimeOffset fields, and that converter treats stamps without an offset as UTC.
            /// NullValueHandling.Ignore leaves a field at its default when the JSON value is null.
            /// Metadata keys such as $type get no special meaning.
            /// </summary>
            public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
            {
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                DateParseHandling = DateParseHandling.None,
                NullValueHandling = NullValueHandling.Ignore,
                Converters =
                {
                    new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
                }
            };
        }
    }

    public class LicenseVoucher
    {
        [JsonProperty("id")]
        public int Id;

        [JsonProperty("voucher_code")]
        public string VoucherCode;

        [JsonProperty("type")]
        public string Type;

        [JsonProperty("txn_id")]
        public string TxnId;

        [JsonProperty("license_life")]
        public bool LicenseLife;

        [JsonProperty("is_used")]
        public bool IsUsed;

        [JsonProperty("user_id")]
        public int UserId;

        [JsonProperty("customer_email")]
        public string CustomerEmail;

        [JsonProperty("order_date")]
        public System.DateTimeOffset OrderDate;

        /// <summary>
        /// Unlike OrderDate, this stays as raw text and is never parsed into a date.
        /// </summary>
        [JsonProperty("claim_date")]
        public string ClaimDate;

        [JsonProperty("comments")]
        public string Comments;
    }
}
