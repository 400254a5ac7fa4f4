/*
 * Wraps Avalonia's open-file, save-file and folder dialogs behind ISystemFilePicker. Each picker
 * builds its dialog, passes any extensions through a shared filter helper, and opens an
 * external-modal scope from the dialog service. It then shows the dialog owned by the current
 * parent window and maps a null result to an empty value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using RALBENOR.Services;

namespace RALBENOR.Dialogs
{
    // File and folder pickers shown as external modals over the foreground window.
    // Cancelled pickers yield an empty string or an empty list.
    public sealed class AvaloniaFilePicker : ISystemFilePicker
    {
        private readonly IDialogService _dialogs;

        public AvaloniaFilePicker(IDialogService dialogs)
        {
            _dialogs = dialogs;
        }

        /// <summary>
        /// Read on every show, so each dialog is owned by whichever window is in front at that
        /// moment, else the main window.
        /// </summary>
        private Window? Parent => _dialogs.ForegroundWindow ?? App.MainWindow;

        public async Task<string> PickFileToOpenAsync(string title, string extension)
        {
            var dialog = new OpenFileDialog { AllowMultiple = false, Title = title };
            ApplyFilters(dialog, string.IsNullOrEmpty(extension) ? Array.Empty<string>() : new[] { extension });
            // The scope is disposed only when the method returns, after the awaited dialog has
            // closed, so the external-modal state covers the whole time the dialog is open.
            using var scope = _dialogs.BeginExternalModal();
            var filepaths = await dialog.ShowAsync(Parent!);
            // Only one path is expected because AllowMultiple is false, so the first entry is
            // taken.
            return filepaths?.FirstOrDefault() ?? string.Empty;
        }

        public async Task<IReadOnlyList<string>> PickFilesToOpenAsync(string title, IReadOnlyList<string> extensions)
        {
            var dialog = new OpenFileDialog { AllowMultiple = true, Title = title };
            ApplyFilters(dialog, extensions);
            using var scope = _dialogs.BeginExternalModal();
            var filepaths = await dialog.ShowAsync(Parent!);
            return filepaths ?? Array.Empty<string>();
        }

        public async Task<string> PickFileToSaveAsync(string title, string extension, string initialFileName)
        {
            var dialog = new SaveFileDialog { Title = title, DefaultExtension = extension, InitialFileName = initialFileName };
            ApplyFilters(dialog, string.IsNullOrEmpty(extension) ? Array.Empty<string>() : new[] { extension });
            using var scope = _dialogs.BeginExternalModal();
            return await dialog.ShowAsync(Parent!) ?? string.Empty;
        }

        public async Task<string> PickFolderAsync()
        {
            using var scope = _dialogs.BeginExternalModal();
            var dialog = new OpenFolderDialog();
            return await dialog.ShowAsync(Parent!) ?? string.Empty;
        }

        private static void ApplyFilters(FileDialog dialog, IReadOnlyList<string> extensions)
        {
            // An empty list adds no filter, which is what a null or empty single extension becomes
            // in the callers above.
            if (extensions.Count > 0)
            {
                // All extensions share one filter, with leading dots stripped, so ".txt" becomes
                // "txt"; if Filters is null, nothing is added.
                dialog.Filters?.Add(new FileDialogFilter
                {
                    Name = "RALBENOR",
                    Extensions = extensions.Select(e => e.TrimStart('.')).ToList()
                });
            }
        }
    }
}
