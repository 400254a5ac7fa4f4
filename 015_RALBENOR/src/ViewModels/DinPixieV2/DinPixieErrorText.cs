namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
///     Picks the localization key that explains a failure while saving or restoring a file in
///     words a person can act on.
/// </summary>
public static class DinPixieErrorText
{
    public const string BackupKey = "DinPixieV2_Error_Backup";

    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorDiskFull = 112;

    public static string KeyFor(Exception error)
    {
        return error switch
        {
            UnauthorizedAccessException => "DinPixieV2_Error_NoAccess",
            InvalidDataException => "DinPixieV2_Error_Damaged",
            IOException io when (io.HResult & 0xFFFF)
                    is ErrorHandleDiskFull
                    or ErrorDiskFull
                => "DinPixieV2_Error_DiskFull",
            IOException io when (io.HResult & 0xFFFF) is ErrorSharingViolation or ErrorLockViolation
                => "DinPixieV2_Error_InUse",
            _ => "DinPixieV2_Error_TryAgain"
        };
    }
}
