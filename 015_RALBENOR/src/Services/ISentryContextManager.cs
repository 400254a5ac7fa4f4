/*
 * Sets reporting context: the license tier and perpetual flag, user email and name, hardware id,
 * Mac model and current page, with most setters accepting null.
 */
namespace RALBENOR.Services;

public interface ISentryContextManager
{
    void SetLicense(RALBENOR.Data.Enums.LicenseTier tier, bool isPerpetual);
    void SetUser(string? email, string? username);
    void SetHardwareId(string? hardwareId);
    void SetMacModel(string? macModel);
    void SetPage(string pageName);
}
