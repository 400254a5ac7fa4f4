/*
 * Builds JSON request bodies for the license server and parses its replies and offline license
 * text, either through the model types' ToJson and FromJson helpers or by calling Json.NET
 * directly with the shared JsonSettings.Settings.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace RALBENOR.Utils.Licensing
{
    public sealed class LicenseSerializer : ILicenseSerializer
    {
        public string SerializeLicenseRequest(string voucher, string email, string hardwareId)
        { 
            // Bearer, UserName and AccessIp stay at their empty-string defaults, so they go out as
            // empty strings.
            var licRequest = new LicenseRequest()
            {
                VoucherCode = voucher,
                CustomerEmail = email,
                HardwareId = hardwareId
            };
            return LicenseRequest.ToJson(licRequest);
        }

        public string SerializeValidateUserRequest(string hardwareId, string email, string password)
        { 
            var user = new ValidateUserRequest()
            {
                HardwareId = hardwareId,
                CustomerEmail = email,
                Password = password
            };
            return JsonConvert.SerializeObject(user, JsonSettings.Settings);
        }

        public OfflineLicense DeserializeOfflineLicense(string license)
        { 
            return OfflineLicense.FromJson(license);
        }

        public DateTime DeserializeExpiringDate(string serialized)
        {
            // Accepts only dash-separated month-day-year text, independent of the current culture;
            // any other text throws FormatException.
            return DateTime.ParseExact(serialized, "MM-dd-yyyy", CultureInfo.InvariantCulture);
        }

        public LicenseReply? DeserializeLicenseReply(string serialized)
        {
            LicenseReply? reply = null;
            // Every failure is swallowed, including malformed JSON and null input, so a bad reply
            // and the JSON literal null both come back as null.
            try
            {
                reply = JsonConvert.DeserializeObject<LicenseReply>(serialized, JsonSettings.Settings);
            }
            catch (Exception)
            {
            }
            return reply;
        }
    }
}
