/*
 * Turns license and user-validation request data into strings. It also parses serialized text back
 * into offline licenses, expiry dates and license replies.
 */
using System;
using RALBENOR.Utils.Licensing;

namespace RALBENOR.Utils.Licensing;

public interface ILicenseSerializer
{
    string SerializeLicenseRequest(string voucher, string email, string hardwareId);
    string SerializeValidateUserRequest(string hardwareId, string email, string password);
    OfflineLicense DeserializeOfflineLicense(string serialized);
    DateTime DeserializeExpiringDate(string serialized);
    LicenseReply DeserializeLicenseReply(string serialized);
}
