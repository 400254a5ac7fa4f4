using RALBENOR.Dialogs;
using RALBENOR.Data;

namespace RALBENOR.Services;

/// <summary>
/// Shared confirm copy for deletes that cannot be recovered from the recycle
/// bin. macOS uses its own text keys; every other platform shares one set.
/// </summary>
public static class RecycleBinPrompts
{
    /// <summary>
    /// Notice text for a delete that will not be recoverable, with
    /// <paramref name="name"/> substituted into the localized template.
    /// </summary>
    public static string LiveNotice(
        Func<string, string> text,
        string name)
    {
        // macOS has its own text key; every other platform shares the default one.
        string key = OperatingSystem.IsMacOS()
            ? "DeleteNoRecycleBinLiveMac"
            : "DeleteNoRecycleBinLive";

        // The localized template must contain a {0} placeholder for the item name. Extra
        // placeholders would make string.Format throw.
        return string.Format(text(key), name);
    }

    /// <returns>
    /// <see langword="true"/> when the operator chose to delete
    /// permanently. <see langword="false"/> on decline or dismiss —
    /// the caller must leave the item untouched.
    /// </returns>
    public static Task<bool> AskToDeletePermanentlyAsync(
        IDialogManager dialogs,
        Func<string, string> text,
        ITimingProvider timing,
        string name,
        string yesButtonText,
        CancellationToken cancellationToken)
    {
        string key = OperatingSystem.IsMacOS()
            ? "DeleteNoRecycleBinQuestionMac"
            : "DeleteNoRecycleBinQuestion";

        // Title, message, clock and token are passed through; the remaining arguments fix the
        // dialog's options and the label of the confirming button.
        return dialogs.ShowConfirmationAsync(
            text("DeleteNoRecycleBinTitle"),
            string.Format(text(key), name),
            timing,
            cancellationToken,
            null,
            true,
            yesButtonText);
    }
}
