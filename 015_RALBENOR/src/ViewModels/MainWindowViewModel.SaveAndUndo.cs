/*
 * Handles leaving the editor, saving, and undo/redo for the main window, and reports each save as
 * a status pill.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Services;

namespace RALBENOR.ViewModels;

public partial class MainWindowViewModel : RalbenorBaseViewModel, IMainWindowViewModel, IPageNavigator, IShowSessionParticipant
{
	private async Task ConfirmExitEditorAsync()
	{
		// Outside Edit mode there is no editor to leave, so no exit is requested.
		if (ModeService.CurrentMode != RalbenorMode.Edit)
			return;

		await ModeService.RequestExitAsync().ConfigureAwait(true);
	}

	public async Task SaveState()
	{
		// Read before saving so the pill reports what was pending when the save started.
		var pendingPrograms = Services.Dispatcher
			.DirtyPrograms()
			.Count;
		var editorWasOpen = ModeService.CurrentMode == RalbenorMode.Edit;

		try
		{
			await ModeService.SaveAsync().ConfigureAwait(true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Only file and access errors are caught here; the saved pill is skipped, and any
			// other exception propagates.
			UiLogger.LogException(ex);
			ShowSaveFailedPill(ex.Message);
			return;
		}

		ShowSavedPill(editorWasOpen, pendingPrograms);
	}

	public async Task Undo()
	{
		await _commandManager.UndoAsync();
		// The fader state stream refreshes bindings only; the undone values are read back here.
		RefreshFadersFromShowState();
	}

	public async Task Redo()
	{
		await _commandManager.RedoAsync();
		RefreshFadersFromShowState();
	}
}
