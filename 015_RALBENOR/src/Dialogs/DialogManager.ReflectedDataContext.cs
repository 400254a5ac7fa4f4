/*
 * Shows the application's modal dialogs and hands file and folder choice to ISystemFilePicker.
 * Every dialog window, however it is built, reaches the static ShowDialogAsync(Window, Window?),
 * which centers it and awaits the IDialogService from App.ServiceProvider, logging any exception
 * instead of rethrowing it. Windows opened with a view model are recorded in the static
 * localObjectWindows dictionary, shared by all instances, under the view model's full type name,
 * so at most one window per view model type is tracked. The shared Closed handler removes the
 * entry, and CloseWindow closes a window by the same key. Awaiting methods read the user's answer
 * from a captured local or from the dialog's view model only after the dialog task completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using Avalonia.Threading;
using Avalonia.Controls;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Output;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Dialogs
{
    /// <summary>
    /// This class has methods for showing dialogs within the application.
    /// </summary>
    public sealed class DialogManager : IDialogManager
    {
        readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Holds whatever delegate a caller assigns through OpenPreferencesAtDevice; nothing in
        /// this class invokes it.
        /// </summary>
        Action<DeviceConfigState, DeviceRuntimeState, IOutputService> preferencesVPMOpenActionAtDevice;

        // A dictionary to keep track of all dialogs to not open another one of the same kind
        private static readonly IDictionary<string, Window> localObjectWindows = new Dictionary<string, Window>();

        /// <summary>
        /// Resolved from the container on every access rather than cached. GetRequiredService
        /// throws InvalidOperationException if the service was never registered, and
        /// systemFilePicker below behaves the same way.
        /// </summary>
        private ViewModelServices viewModelServices => serviceProvider.GetRequiredService<ViewModelServices>();
        private ISystemFilePicker systemFilePicker => serviceProvider.GetRequiredService<ISystemFilePicker>();

        /// <summary>
        /// Instantiate a new DialogManager
        /// </summary>
        /// <param name="serviceProvider">The dependency injection container</param>
        public DialogManager(IServiceProvider serviceProvider)
        {
            // Nothing is resolved during construction, so a missing registration only surfaces at
            // the first dialog that needs it.
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Handler that gets called when the content of the dialog should be shown
        /// </summary>
        public Action<DeviceConfigState, DeviceRuntimeState, IOutputService> OpenPreferencesAtDevice
        {
            get => preferencesVPMOpenActionAtDevice;
            set => preferencesVPMOpenActionAtDevice = value;
        }


        /// <inheritdoc />
        public Task ShowNotificationAsync(string title, string message, string moreInfoUrl, CancellationToken cancellationToken)
        {
            // InvokeAsync with a Task-returning lambda gives a task that completes when the dialog
            // task does, so awaiting callers resume only after the dialog closes. The token is
            // checked on the UI thread after the dialog is built but before it is shown, and a
            // cancelled token faults the returned task.
            return Dispatcher.UIThread.InvokeAsync(() =>
            {
                NotificationDialog dialog = new NotificationDialog(title, message, moreInfoUrl);
                cancellationToken.ThrowIfCancellationRequested();
                return ShowDialogAsync(dialog);
            });
        }

        /// <inheritdoc />
        public Task ShowNotificationAsync(string title, string message, CancellationToken cancellationToken)
        {
            return Dispatcher.UIThread.InvokeAsync(() =>
            {
                NotificationDialog dialog = new NotificationDialog(title, message);
                cancellationToken.ThrowIfCancellationRequested();
                return ShowDialogAsync(dialog);
            });
        }

        /// <inheritdoc />
        public static void ShowNotification(string title, string message,
            Window parentWindow = null)
        {
            // The dispatcher task is discarded, so this returns at once, possibly before the
            // dialog exists, and callers cannot observe when it closes.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                ShowDialogAsync(new NotificationDialog(title, message), parentWindow);
            });
        }

        /// <inheritdoc />
        public static void ShowNotification(string title, string message,
            NotificationDialog.OkPressedHandler okPressed, Window parentWindow = null)
        {
            // The OK handler is attached before showing so a press cannot be missed; since the
            // outer task is discarded, okPressed is the caller's only signal.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                NotificationDialog dialog = new NotificationDialog(title, message);
                dialog.OkPressed += okPressed;
                await ShowDialogAsync(dialog, parentWindow).ConfigureAwait(true);
            });
        }

        /// <inheritdoc />
        public Task ShowInputAsync(string title, string message, InputDialog.OkPressedHandler okPressed,
            InputDialog.CancelPressedHandler cancelPressed, CancellationToken cancellationToken, string okButtonText = "Create")
        {
            // Forwards with an empty tip and the same button text, which defaults to "Create".
            return ShowInputAsync(title, message, string.Empty, okPressed, cancelPressed, cancellationToken, okButtonText);
        }

        /// <inheritdoc />
        public Task ShowInputAsync(string title, string message, string tip, InputDialog.OkPressedHandler okPressed,
            InputDialog.CancelPressedHandler cancelPressed, CancellationToken cancellationToken,
            string okButtonText = "Create")
        {
            // Unlike the notification methods, this builds and shows the dialog on the calling
            // thread with no dispatcher hop. The token is checked after the handlers are attached
            // but before showing, so a cancelled token throws synchronously and nothing is
            // displayed.
            InputDialog dialog = new InputDialog(title, message, tip, okButtonText);
            dialog.OkPressed += okPressed;
            dialog.CancelPressed += cancelPressed;
            cancellationToken.ThrowIfCancellationRequested();
            return ShowDialogAsync(dialog);
        }

        /// <inheritdoc />
        public static void ShowInput(string title, string message, InputDialog.OkPressedHandler okPressed,
            InputDialog.CancelPressedHandler cancelPressed, Window parentWindow = null,
            string okButtonText = "Create")
        {
            // The dialog task is not awaited, so results reach the caller only through okPressed
            // and cancelPressed.
            InputDialog dialog = new InputDialog(title, message, string.Empty, okButtonText);
            dialog.OkPressed += okPressed;
            dialog.CancelPressed += cancelPressed;
            ShowDialogAsync(dialog, parentWindow);
        }

        /// <inheritdoc />
        public static void ShowInput(string title, string message, string tip, InputDialog.OkPressedHandler okPressed,
            InputDialog.CancelPressedHandler cancelPressed, Window parentWindow = null,
            string okButtonText = "Create")
        {
            InputDialog dialog = new InputDialog(title, message, tip, okButtonText);
            dialog.OkPressed += okPressed;
            dialog.CancelPressed += cancelPressed;
            ShowDialogAsync(dialog, parentWindow);
        }

        /// <inheritdoc />
        public void ShowMapParamsDialog(string title, string message, int fixtureSize,
            Func<bool, int> suggestStart, IMainWindowViewModel mainWindowViewModel, MapParamsDialog.MapPressedHandler mapPressed, MapParamsDialog.UnmapPressedHandler unmapPressed,
            MapParamsDialog.VstParamChangedHandler vstParamChanged)
        {
            // Rejects a null view model with ArgumentNullException before any window is created or
            // handler attached.
            Guard.IsNotNull(mainWindowViewModel, nameof(mainWindowViewModel));

            MapParamsDialog mapParamsDialog = new MapParamsDialog(title, message, fixtureSize, suggestStart, mainWindowViewModel);
            mapParamsDialog.MapPressed += mapPressed;
            mapParamsDialog.UnmapPressed += unmapPressed;
            mapParamsDialog.VstParamChanged += vstParamChanged;

            // Call this to suggest the initial start address
            vstParamChanged(Convert.ToUInt16(suggestStart(false)), false);
            // The initial vstParamChanged call above runs before the window appears, so the
            // handler already holds a start value. Convert.ToUInt16 throws OverflowException if
            // suggestStart returns anything outside 0 to 65535, such as -1, and then no dialog
            // opens. The show itself is not awaited.
            ShowDialogAsync(mapParamsDialog);
        }

        /// <inheritdoc />
        public static void ShowConfirmation(string title, string message, ConfirmationDialog.OkPressedHandler okPressed,
            ConfirmationDialog.CancelPressedHandler cancelPressed, Window parentWindow = null, string yesButtonText = "Ok", bool isDestructive = false)
        {
            ConfirmationDialog dialog = new ConfirmationDialog(title, message);

            // Only text other than the default "Ok" is pushed to the view model; with "Ok" the
            // view model keeps its own yes-button title.
            if (yesButtonText != "Ok")
            {
                dialog.ViewModel!.SetYesButtonTitle(yesButtonText);
            }
            if (isDestructive) dialog.ViewModel!.IsDestructive = true;

            dialog.OkPressed += okPressed;
            dialog.CancelPressed += cancelPressed;
            ShowDialogAsync(dialog, parentWindow);
        }

        /// <inheritdoc />
        public async Task<bool> ShowConfirmationAsync(string title, string message, ITimingProvider timingProvider, CancellationToken cancellationToken, string? subMessage = null, bool isDestructive = false, string yesButtonText = "Ok")
        {
            // Stays null until one of the two local handlers fires; both capture it, and it is
            // read only after the awaited dialog has closed.
            bool? dialogResult = null;

            void OkPressed()
            {
                dialogResult = true;
            }

            void CancelPressed()
            {
                dialogResult = false;
            }

            ConfirmationDialog dialog = new ConfirmationDialog(title, message);
            
            // Each option is applied only when it differs from its default, leaving the view
            // model's own settings otherwise.
            if(subMessage != null) dialog.ViewModel!.SubMessage = subMessage;
            if(isDestructive) dialog.ViewModel!.IsDestructive = true;
            if(yesButtonText != "Ok") dialog.ViewModel!.SetYesButtonTitle(yesButtonText);
            
            dialog.OkPressed += OkPressed;
            dialog.CancelPressed += CancelPressed;

            await ShowDialogAsync(dialog).ConfigureAwait(true);

            // A null result, as when the window closes without OK or Cancel being pressed, becomes
            // false, so only an explicit OK returns true.
            return dialogResult.GetValueOrDefault();
        }

        /// <inheritdoc />
        public async Task<DialogResult> ShowYesNoCancelDialogAsync(string title, string message, CancellationToken cancellationToken, bool noLosesChanges = true)
        {
            ConfirmationDialog dialog = new ConfirmationDialog(title, message);
            // The dialog's own view model is configured directly and later holds the chosen
            // DialogResult.
            var vm = dialog.ViewModel!;
            
            vm.ShowNoButton = true;
            vm.IsNoDestructive = noLosesChanges;

            vm.Icon = "fa-solid fa-floppy-disk";
            vm.SetYesButtonTitle("Yes");
            vm.SetNoButtonTitle("No");
            vm.SetCancelButtonTitle("Cancel");
            
			await ShowDialogAsync(dialog).ConfigureAwait(true);

            // Result stays null if the window closes without any of the three buttons setting it,
            // and that case is reported as Cancel.
            return vm.Result.GetValueOrDefault(DialogResult.Cancel);
		}

        /// <inheritdoc />
        public void ShowInputFaderValueDialog(IEnumerable<IFaderViewModel> faders)
        {
            Type dialogType = typeof(InputFaderValueDialog);
            Window? dialogObject;
            // CreateDialogObject builds the window by reflection, which needs a public
            // parameterless constructor.
            CreateDialogObject(dialogType, out dialogObject);
            
            var dialog = dialogObject as Avalonia.ReactiveUI.ReactiveWindow<InputFaderValueDialogViewModel>;
            // The as-cast yields null if the window is not a ReactiveWindow of this view model
            // type; the guard then throws ArgumentNullException straight to the caller, since
            // nothing here catches it.
            Guard.IsNotNull(dialog, nameof(dialog));
            
            InputFaderValueDialogViewModel vm = new InputFaderValueDialogViewModel(viewModelServices, faders);

            // The generic overload registers the window synchronously before returning its task,
            // so an exception from registration throws here; only the showing is left to
            // FireAndForget.
            Utils.Utils.FireAndForget(ShowDialogAsync(dialog, vm));
        }
        
        /// <summary>
        /// Registry keys are view model type names read from DataContext; the guard throws when
        /// DataContext is null, so it must be assigned before this is called.
        /// </summary>
        private static string GetViewModelFullName(Window window)
        {
            Guard.IsNotNull(window, nameof(window));
            
            // Unbox the window type via his data context
            string? viewModelTypeFullname = window.DataContext?.GetType().FullName;
            Guard.IsNotNull(viewModelTypeFullname, nameof(viewModelTypeFullname));

            return viewModelTypeFullname;
        }

        /// <summary>
        /// Uses the runtime type, so a derived view model yields its own full name and matches an
        /// entry only if the window's DataContext has exactly that type.
        /// </summary>
        private static string GetTypeFullName(RalbenorBaseViewModel viewModel)
        {
            Guard.IsNotNull(viewModel, nameof(viewModel));
            
            // Unbox the ViewModel type via the name
            string? result = viewModel.GetType().FullName;
            Guard.IsNotNull(result, nameof(result));
            
            return result;
        }

        /// <summary>
        /// Registers a window under its view model's type name and shows it. DataContext is
        /// assigned first because the key is read from it, and the Closed handler is attached
        /// before registration so the entry is removed whenever the window closes.
        /// </summary>
        private static Task ShowDialogAsync<TViewModel>(Window window, TViewModel viewModel) where TViewModel : class
        {
            window.DataContext = viewModel;
            string viewModelTypeFullname = GetViewModelFullName(window);

            window.Closed += Handler;

            // An older window under the same key is closed first, and its Closed handler drops the
            // entry; Dictionary.Add below throws ArgumentException if the key is still present.
            if (localObjectWindows.TryGetValue(viewModelTypeFullname,
                out Window localObjectWindow))
            {
                localObjectWindow.Close();
            }

            localObjectWindows.Add(viewModelTypeFullname, window);

            return ShowDialogAsync(window);
        }

        /// <inheritdoc />
        public void CloseWindow(RalbenorBaseViewModel viewModel)
        {
            // Does nothing when no window is registered for this type; the entry is not removed
            // here but by Handler once Closed fires.
            string viewModelTypeFullname = GetTypeFullName(viewModel);

            if (localObjectWindows.TryGetValue(viewModelTypeFullname, out Window localObjectWindow))
            {
                localObjectWindow.Close();
            }
        }

        #region Private methods

        /// <summary>
        /// Activator.CreateInstance throws MissingMethodException without a public parameterless
        /// constructor, and the cast throws InvalidCastException if the type is not a Window.
        /// </summary>
        private static void CreateDialogObject(Type objectType, out Window? dialogObject)
        {
            object? dialogObjectUnboxed = Activator.CreateInstance(objectType);
            Guard.IsNotNull(dialogObjectUnboxed, "dialogObject");
            dialogObject = (Window) dialogObjectUnboxed;
        }

        /// <summary>
        /// Builds a window of objectType and a view model located by naming convention, then
        /// registers and shows it. The key appends "ViewModel" to the window's full name, so
        /// N.XDialog gives N.XDialogViewModel, and Handler can remove it on close only if that is
        /// the view model's real full type name.
        /// </summary>
        async Task ShowDialogAsync(Type objectType, DeviceConfigState deviceConfigState, DeviceRuntimeState deviceRuntimeState, IOutputService? outputService = null)
        {
            try
            {
                CreateDialogObject(objectType, out Window? dialogObject);

                // Get the type and name of the view model
                string viewModelTypeFullname = objectType.FullName + "ViewModel";

                // Prevent opening the same dialog twice. Focus the current dialog instead.
                if (localObjectWindows.ContainsKey(viewModelTypeFullname))
                {
                    // An already registered dialog is brought to the front instead, and the window
                    // just created above is dropped without being shown.
                    localObjectWindows[viewModelTypeFullname].Activate();
                    return;
                }

                // Type.GetType with a name that is not assembly-qualified searches only the
                // calling assembly and the core library; a null result trips the guard, and the
                // catch below logs it.
                Type? viewModelType = Type.GetType(viewModelTypeFullname);
                Guard.IsNotNull(viewModelType, nameof(viewModelType));

                // Constructor arguments go in this order: ViewModelServices, the output service
                // only when it is not null, then the config and runtime states. The view model
                // needs a public constructor taking exactly that sequence.
                var args = new List<object>(new[] { viewModelServices });
                if (outputService != null)
                    args.Add(outputService);

                args.Add(deviceConfigState);
                args.Add(deviceRuntimeState);
                
                // A missing matching constructor throws MissingMethodException, which is logged
                // like every other failure here.
                var viewModel = Activator.CreateInstance(viewModelType, args.ToArray())!;

                PropertyInfo? dataContextProperty = objectType.GetProperty("DataContext");
                Guard.IsNotNull(dataContextProperty, nameof(dataContextProperty));
                
                dataContextProperty.SetValue(dialogObject, viewModel);
                
                // Add dialog to the module level list
                localObjectWindows.Add(viewModelTypeFullname, dialogObject!);
                // Registration happens before showing, so a second request for the same dialog
                // takes the Activate branch while this one is open.
                dialogObject!.Closed += Handler;
                await ShowDialogAsync(dialogObject!).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the returned task completes normally
                // even when no dialog opened.
                Log.Error(ex, "Error in ShowDialog");
            }
        }

        /// <summary>
        /// Shows a reflectively created window with a given view model but does not add it to
        /// localObjectWindows, so the duplicate check and CloseWindow cannot reach it.
        /// </summary>
        private static async Task ShowDialogAsync(Type objectType, RalbenorBaseViewModel viewModel)
        {
            try
            {
                CreateDialogObject(objectType, out Window? dialogObject);

                PropertyInfo? dataContextProperty = objectType.GetProperty("DataContext");
                Guard.IsNotNull(dataContextProperty, nameof(dataContextProperty));

                dataContextProperty.SetValue(dialogObject, viewModel);

                dialogObject!.Closed += Handler;
                await ShowDialogAsync(dialogObject!).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in ShowDialog");
            }
        }

        /// <summary>
        /// The shared Closed handler for registered windows. The key is recomputed from DataContext
        /// at close time, so it matches the registration only while DataContext still holds a view
        /// model of the same type.
        /// </summary>
        private static void Handler(object? sender, EventArgs e)
        {
            if (sender is Window window)
            {
                string? viewModelTypeFullname = GetViewModelFullName(window);
                Guard.IsNotNull(viewModelTypeFullname, nameof(viewModelTypeFullname));
                
                if (localObjectWindows.ContainsKey(viewModelTypeFullname))
                {
                    localObjectWindows.Remove(viewModelTypeFullname);
                }

                // Detaches itself so the closed window keeps no subscription to this handler.
                window.Closed -= Handler;
            }
        }

        /// <inheritdoc />
        public Task<string> ShowBrowseFileDialogAsync(CancellationToken cancellationToken)
        {
            return ShowBrowseFileDialogAsync(string.Empty, string.Empty, cancellationToken);
        }

        /// <inheritdoc />
        public Task<string> ShowBrowseFileDialogAsync(string title, string expectedExtension, CancellationToken cancellationToken)
        {
            // The token is checked only before the picker opens; once the picker is showing,
            // cancellation has no effect here.
            cancellationToken.ThrowIfCancellationRequested();
            return systemFilePicker.PickFileToOpenAsync(title, expectedExtension);
        }

        /// <inheritdoc />
        public Task<IReadOnlyList<string>> ShowBrowseFilesDialogAsync(string title, IEnumerable<string> extensions, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ToList enumerates the extensions once and hands the picker a concrete list.
            return systemFilePicker.PickFilesToOpenAsync(title, extensions.ToList());
        }

        /// <inheritdoc />
        public Task<string> ShowSaveFileDialogAsync(string title, string expectedExtension, CancellationToken cancellationToken)
        {
            return ShowSaveFileDialogAsync(title, expectedExtension, string.Empty, cancellationToken);
        }

        /// <inheritdoc />
        public Task<string> ShowSaveFileDialogAsync(string title, string expectedExtension, string initialFileName, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return systemFilePicker.PickFileToSaveAsync(title, expectedExtension, initialFileName);
        }

        /// <inheritdoc />
        public Task<string> ShowBrowseFolderDialogAsync(CancellationToken cancellationToken)
        {
            return systemFilePicker.PickFolderAsync();
        }

        static async Task ShowDialogAsync(Window window, Window? parentWindow = null)
        {
            try
            {
                // CenterOwner places the window over its owner.
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // App.ServiceProvider must already be set; the dialog service's task is awaited so
                // callers resume only after it completes.
                await App.ServiceProvider!.GetRequiredService<IDialogService>().ShowAsync(window).ConfigureAwait(true);
            }
            catch (Exception e)
            {
                // Failures are logged through App.Logger, skipped when it is null, and never
                // rethrown.
                App.Logger?.LogInfo("Error in ShowDialog");
                App.Logger?.LogException(e);
            }
        }
        
        /// <inheritdoc />
        public Task OpenUriWithPlatformBrowserAsync(string uri, CancellationToken cancellationToken)
        {
            // UseShellExecute makes the operating system open the URI with its default handler
            // instead of treating it as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true
            });
		    // The token is checked only after the launch, so a cancelled token makes the call
		    // throw but does not stop the browser from opening.
		    cancellationToken.ThrowIfCancellationRequested();
		    return Task.CompletedTask;
		}

        /// <inheritdoc />
        public async Task<ILedStripDialogViewModel> ShowAddStripDialogAsync(IAddStripAssistant addStripAssistant, CancellationToken cancellationToken)
        {
            // The view model is returned after the window closes, so the caller reads the user's
            // entries from it; registration first closes any open window of the same view model
            // type.
            var wnd = new LedStripDialog();
            var vm = new LedStripDialogViewModel (viewModelServices, addStripAssistant);
            
            cancellationToken.ThrowIfCancellationRequested();
            
            await ShowDialogAsync(wnd, vm).ConfigureAwait(true); //await window
            
            return vm;
        }

        /// <inheritdoc />
        public async Task<CustomFixtureDialogViewModel> ShowCustomFixtureDialogAsync(ICustomFixtureProvider customFixtureProvider, CancellationToken cancellationToken)
        {
            var wnd = new CustomFixtureDialog();
            var vm = new CustomFixtureDialogViewModel(customFixtureProvider, GetLocalizedChannelsString())
            {
                Localization = viewModelServices.Localization 
            };
            
            // Create a new empty version of any fixture
            vm.LoadFamily(Array.Empty<CustomFixtureV2>());
            
            cancellationToken.ThrowIfCancellationRequested();
            
            await ShowDialogAsync(wnd, vm).ConfigureAwait(true); //await window
            
            return vm;
        }
        
        /// <inheritdoc />
        public async Task<CustomFixtureDialogViewModel> ShowCustomFixtureDialogAsync(ICustomFixtureProvider customFixtureProvider, IReadOnlyList<CustomFixtureV2> family, CancellationToken cancellationToken)
        {
            // Same as the overload above except that the given family is loaded for editing.
            var wnd = new CustomFixtureDialog();
            var vm = new CustomFixtureDialogViewModel(customFixtureProvider, GetLocalizedChannelsString())
            {
                Localization = viewModelServices.Localization 
            };
            
            vm.LoadFamily(family);
            
            cancellationToken.ThrowIfCancellationRequested();
            
            await ShowDialogAsync(wnd, vm).ConfigureAwait(true); //await window
            
            return vm;
        }

        /// <summary>
        /// Looks up the key "Ch"; when no translation exists, the key itself becomes the channel
        /// label.
        /// </summary>
        private string GetLocalizedChannelsString()
        {
            return viewModelServices.Localization.FindLocalizedStringOrReturnTheKey("Ch");
        }
        #endregion
    }
}
