/*
 * View model for a show-management dialog: it exposes commands that open confirmation, input and
 * notification dialogs or file pickers, and applies their results to the injected show manager.
 * Delete, New, Duplicate and Rename set IsEnabled to false before prompting, and their OK and
 * Cancel callbacks set it back to true, so the dialog stays disabled while a prompt is open. Names
 * typed for new, duplicated or renamed shows go through IsValidShowName first, and a rejected name
 * is dropped without a message. Import and export are asynchronous commands that take a
 * cancellation token and log their outcome.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using RALBENOR.DependencyInjection;
using RALBENOR.Models;
using RALBENOR.Utils.Analytics;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Dialogs {
	public partial class ManageShowModelView : RalbenorBaseViewModel {

		/// <summary>
		/// Owner window for the confirmation, input and notification dialogs; the file pickers are
		/// not given it.
		/// </summary>
		private readonly Window _showWindow;
		private readonly IShowChangeViewModel _showChangeViewModel;
		private readonly ICommand _renameCommand;
		private readonly ICommand _duplicateCommand;
		private readonly ICommand _newCommand;
		private readonly ICommand _deleteCommand;
		private readonly ICommand _exportCommand;
		private readonly ICommand _importCommand;

		[Reactive]
		private IShowManager _showManager;

		[Reactive]
		private string _title;

		[Reactive]
		private bool _isEnabled = true;

		public ManageShowModelView ( ViewModelServices services, string title, IShowManager showManager, Window showWindow ) : base(services) {
			Title = title;
			ShowManager = showManager;
			_showWindow = showWindow;
			// The child view model gets the manager held at construction, so a later assignment to
			// ShowManager does not reach it.
			_showChangeViewModel = new ShowChangeViewModel(services, ShowManager);
			// Each command is built once here, and the getters below return the same instance
			// every time.
			_renameCommand = BuildReactiveCommand(Rename);
			_duplicateCommand = BuildReactiveCommand(Duplicate);
			_newCommand = BuildReactiveCommand(New);
			_deleteCommand = BuildReactiveCommand(Delete);
			_exportCommand = BuildReactiveCommand(ShowExport);
			_importCommand = BuildReactiveCommand(ShowImport);
		}

		public IShowChangeViewModel ShowChangeViewModel => _showChangeViewModel;

		private void Delete () {
			// Stays disabled until OnDeleteOkPressed or OnDeleteCancelPressed runs; the early
			// return below re-enables it itself.
			IsEnabled = false;
			// FirstOrDefault yields null if no show is marked Selected; like the other handlers,
			// which read ShowManager.SelectedShow, this tolerates null.
			var showViewModel = ShowManager.Shows.FirstOrDefault(static s => s.Selected);
			if(showViewModel == null) {
				IsEnabled = true;
				return;
			}
			var title = FindLocalizedStringOrReturnTheKey("DeleteShow");
			var message = string.Format(FindLocalizedStringOrReturnTheKey("AreYouSureYouWantToDelete"), showViewModel.Name);
			// The message names the show whose Selected flag is set, while the OK handler deletes
			// whatever ShowManager.SelectedShow returns at that moment.
			DialogManager.ShowConfirmation(title, message, OnDeleteOkPressed, OnDeleteCancelPressed, _showWindow, "Ok", false);
		}

		private void New () {
			IsEnabled = false;
			DialogManager.ShowInput(FindLocalizedStringOrReturnTheKey("TypeNameForNewShow"), string.Empty, OnNewOkPressed, OnNewCancelPressed, _showWindow, "Create");
		}

		private void Duplicate () {
			IsEnabled = false;
			DialogManager.ShowInput(FindLocalizedStringOrReturnTheKey("TypeNameForNewShow"), string.Empty, OnDuplicateOkPressed, OnDuplicateCancelPressed, _showWindow, "Create");
		}

		private void Rename () {
			IsEnabled = false;
			// Pre-fills the input with the current name, or an empty string when nothing is
			// selected.
			DialogManager.ShowInput(FindLocalizedStringOrReturnTheKey("TypeNameForNewShow"), ShowManager.SelectedShow?.Name ?? string.Empty, OnRenameOkPressed, OnRenameCancelPressed, _showWindow, "Create");
		}

		private async Task ShowImport ( CancellationToken ct ) {
			Breadcrumbs.Drop("UI", "ManageShow.Import.PickerOpen");
			var title = FindLocalizedStringOrReturnTheKey("ImportShow");
			var filePath = await Services.DialogManager.ShowBrowseFileDialogAsync(title, "ralbenor", ct).ConfigureAwait(false);
			// An empty path and a cancelled token both fall through to the else branch and are
			// logged as a cancelled picker.
			if(!string.IsNullOrWhiteSpace(filePath) && !ct.IsCancellationRequested) {
				UiLogger.LogInfo($"ManageShow.Import: user picked '{filePath}'");
				Breadcrumbs.Drop("UI", "ManageShow.Import.PickerPicked", filePath);
				// After ConfigureAwait(false), this call may run off the UI thread.
				await ShowManager.ImportAsync(filePath, ct).ConfigureAwait(false);
			}
			else {
				UiLogger.LogInfo("ManageShow.Import: user cancelled file picker");
				Breadcrumbs.Drop("UI", "ManageShow.Import.PickerCancelled");
			}
		}

		private async Task ShowExport ( CancellationToken ct ) {
			Breadcrumbs.Drop("UI", "ManageShow.Export.PickerOpen");
			var title = FindLocalizedStringOrReturnTheKey("ExportShow");
			var result = await Services.DialogManager.ShowSaveFileDialogAsync(title, "ralbenor", ct).ConfigureAwait(false);
			// Read after the picker closes, so the show exported is the one selected when the user
			// confirms the path.
			var showViewModel = ShowManager.SelectedShow;
			if(!string.IsNullOrWhiteSpace(result) && !ct.IsCancellationRequested && showViewModel is not null) {
				UiLogger.LogInfo($"ManageShow.Export: user picked '{result}' for show '{showViewModel.Name}'");
				Breadcrumbs.Drop("UI", "ManageShow.Export.PickerPicked", result);
				// The export is keyed by show name and runs synchronously inside this async
				// method.
				Services.StorageService.ExportShow(showViewModel.Name, result);
			}
			else {
				UiLogger.LogInfo("ManageShow.Export: user cancelled or no show selected");
				Breadcrumbs.Drop("UI", "ManageShow.Export.PickerCancelled");
			}
		}

		public ICommand OnRename {
			get {
				return _renameCommand;
			}
		}

		public ICommand OnDuplicate {
			get {
				return _duplicateCommand;
			}
		}

		public ICommand OnNew {
			get {
				return _newCommand;
			}
		}

		public ICommand OnDelete {
			get {
				return _deleteCommand;
			}
		}

		public ICommand OnExport {
			get {
				return _exportCommand;
			}
		}

		public ICommand OnImport {
			get {
				return _importCommand;
			}
		}

		private void OnDeleteOkPressed () {
			// Re-enabled before branching, so the dialog is usable again whether or not anything
			// is deleted.
			IsEnabled = true;
			// The last show is never removed: with Count 1 only a notification appears, while with
			// Count 3 the selected show is deleted, leaving 2.
			if(ShowManager.Shows.Count == 1) {
				var deleteTitle = FindLocalizedStringOrReturnTheKey("DeleteLastShow");
				var deleteMessage = FindLocalizedStringOrReturnTheKey("CantDeleteTheLastShow");
				DialogManager.ShowNotification(deleteTitle, deleteMessage, _showWindow);
			}
			else {
				var showViewModel = ShowManager.SelectedShow;
				if(showViewModel != null) {
					ShowManager.Delete(showViewModel.Name);
				}
			}
		}

		private void OnDeleteCancelPressed () {
			IsEnabled = true;
		}

		private void OnNewOkPressed ( string parameter ) {
			IsEnabled = true;
			// Names that fail validation are ignored, and the user gets no feedback.
			if(ShowManager.IsValidShowName(parameter)) {
				ShowManager.Add(parameter);
			}
		}

		private void OnNewCancelPressed () {
			IsEnabled = true;
		}

		private void OnDuplicateOkPressed ( string parameter ) {
			IsEnabled = true;
			var showViewModel = ShowManager.SelectedShow;
			// Both a selected show and a valid name are needed; if either is missing, nothing is
			// duplicated.
			if(showViewModel != null && ShowManager.IsValidShowName(parameter)) {
				ShowManager.Duplicate(showViewModel.Name, parameter);
			}
		}

		private void OnDuplicateCancelPressed () {
			IsEnabled = true;
		}

		private void OnRenameOkPressed ( string parameter ) {
			IsEnabled = true;
			var showViewModel = ShowManager.SelectedShow;
			// Renames from the selected show's current name; with no selection or an invalid name,
			// nothing changes.
			if(showViewModel != null && ShowManager.IsValidShowName(parameter)) {
				ShowManager.Rename(showViewModel.Name, parameter);
			}
		}

		private void OnRenameCancelPressed () {
			IsEnabled = true;
		}
	}
}
