/*
 * Declares callback signatures, nested in the preferences dialog, for its OK and Cancel outcomes;
 * both take a Preferences object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Midi;
using RALBENOR.Models;
using RALBENOR.Pages.Controls;
using RALBENOR.Pages.Controls.Merge;
using RALBENOR.Pages.Converters;
using RALBENOR.Services;
using RALBENOR.Utils;

using Projektanker.Icons.Avalonia;

namespace RALBENOR.Dialogs
{
    /// <summary>
    /// Misc preferences dialog.
    /// </summary>
    public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
    {
        public delegate void OkPressedHandler(Preferences preferences);

        /// <summary>
        /// This has the same parameter list as OkPressedHandler but is a separate delegate type, so
        /// an instance of one does not implicitly convert to the other.
        /// </summary>
        public delegate void CancelPressedHandler(Preferences preferences);
    }
}
