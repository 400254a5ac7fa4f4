/*
 * Immutable record pairing a display name with address and mask strings.
 */
namespace RALBENOR.ViewModels.Dialogs.Preferences;

public sealed record NicOption(
    string DisplayName,
    string Address,
    string Mask);
