/*
 * Lets a user pick a firmware image, either from a list that callers fill or from a file chosen in
 * a browse or save dialog, and sends it to a device through a caller-supplied update function. A
 * change to SelectedFirmware or FirmwareFromFile sets FirmwareToUpdate.
 * GetFirmwareToUpdateAsFileCommand writes that firmware to a file using a downloader chosen by the
 * description's type, and the resulting filename is passed to UpdateFirmwareCommand. That command
 * runs the update function with a token that UpdateFirmwareCancelCommand can cancel, and it
 * reports success or a localized error through Message. Separately, the device version in
 * DeviceFirmwareMajor and DeviceFirmwareMinor is compared with the list to drive IsLatestFirmware,
 * CurrentVersionText and ShowUpdateWarning.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using RALBENOR.Data.Logger;
using RALBENOR.DependencyInjection;
using RALBENOR.Output.Exceptions;
using RALBENOR.Utils;
using RALBENOR.Utils.Devices;
using RALBENOR.Utils.Devices.Firmwares;
using RALBENOR.Utils.Extensions;
using DORMEREL.Devices.Exceptions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;

public sealed partial class FirmwareSelectorViewModel : RalbenorBaseViewModel, IFirmwareSelectorViewModel
{
    #region Private Members

    private readonly IFilesystemProvider _filesystemProvider;

    private readonly IRalbenorLogger _dialogLogger;
    /// <summary>
    /// Receives the firmware filename and a cancellation token, and returns whether the update
    /// succeeded; a true result shows UpdateFinishedText.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<bool>> _updateFirmware;

    /// <summary>
    /// Passed as the extension filter to whichever file dialog SelectFirmwareFile opens.
    /// </summary>
    private string _openSelectFileExtension;
    private bool _openSelectFileExtensionForSave;

    private ReactiveCommand<Unit, string> _getFirmwareToUpdateAsFileCommand;
    private ReactiveCommand<Unit, IFirmwareDescription> _selectFirmwareFileCommand;
    private ReactiveCommand<string, bool> _updateFirmwareCommand;
    private ReactiveCommand<Unit, Unit> _updateFirmwareCancelCommand;
    private readonly bool _showPreloadedOptionsSelector;

    [Reactive] private IFirmwareDescription? _firmwareToUpdate;
    [Reactive] private IFirmwareDescription? _firmwareFromFile;

    [Reactive] private IFirmwareDescription? _selectedFirmware;

    private readonly IFirmwareDescription _defaultFirmware;
    private readonly ObservableCollection<IFirmwareDescription> _firmwares = new();

    private ReadOnlyObservableCollection<IFirmwareDescription> _readonlyFirmwares;

    [Reactive] private int _updatingFirmwareProgress;

    /// <summary>
    /// Placeholder that reports false until SetUpdateFirmwareCommand replaces it with a helper
    /// bound to UpdateFirmwareCommand.IsExecuting.
    /// </summary>
    private ObservableAsPropertyHelper<bool> _isUpdatingFirmware = ObservableAsPropertyHelper<bool>.Default();
    private ObservableAsPropertyHelper<bool> _isGettingSelectedFirmwareAsFile = ObservableAsPropertyHelper<bool>.Default();

    [Reactive] private string _updateButtonText;

    [Reactive] private string _updatingMessage;

    [Reactive] private string _updateFinishedText;

    [Reactive] private int _deviceFirmwareMajor;

    [Reactive] private int _deviceFirmwareMinor;

    [Reactive] private bool _isLatestFirmware;

    [Reactive] private bool _canSendFirmware = true;

    [Reactive] private string _currentVersionText = string.Empty;

    [Reactive] private bool _showUpdateWarning;

    /// <summary>
    /// Replaced by a new source in UpdateFirmware once it has been cancelled, so this field can
    /// point to a different instance across updates.
    /// </summary>
    private CancellationTokenSource _internalTokenSource = new();

    #endregion

    public FirmwareSelectorViewModel(
        ViewModelServices services,
        Func<string, CancellationToken, Task<bool>> updateFirmwareFunction,
        bool showPreloadOptionsSelector = true,
        string defaultOptionName = "SelectFirmwareFile",
        string selectFileExtension = "",
        bool useSaveFileDialog = false)
        : base(services)
    {
        // A null update function throws here, so every later call to _updateFirmware can assume a
        // delegate.
        _updateFirmware = updateFirmwareFunction ?? throw new ArgumentNullException(nameof(updateFirmwareFunction));
        _showPreloadedOptionsSelector = showPreloadOptionsSelector;
        _filesystemProvider = services.FilesystemProvider;
        _dialogLogger = services.UiLogger;
        _openSelectFileExtension = selectFileExtension;
        _openSelectFileExtensionForSave = useSaveFileDialog;

        var defaultOptionText = FindLocalizedStringOrReturnTheKey(defaultOptionName);
        // The placeholder entry has a null path and carries the localized "choose a file" text;
        // the can-execute rule of GetFirmwareToUpdateAsFileCommand excludes it.
        _defaultFirmware = new FileFirmwareDescription(defaultOptionText, null);

        // The list always starts with the placeholder, and SetFirmwaresForSelection restores the
        // same layout.
        _firmwares = new ObservableCollection<IFirmwareDescription>
        {
            DefaultFirmware
        };
        Firmwares = new ReadOnlyObservableCollection<IFirmwareDescription>(_firmwares);
        // When SetupSelection subscribes later, WhenAnyValue emits this current value, so
        // FirmwareToUpdate also starts as the placeholder.
        SelectedFirmware = DefaultFirmware;

        UpdateButtonText = FindLocalizedStringOrReturnTheKey("UpdateFirmwareButton");
        UpdatingMessage = FindLocalizedStringOrReturnTheKey("UpdatingFirmwareWarning");
        UpdateFinishedText = FindLocalizedStringOrReturnTheKey("FirmwareHasBeenUpdated");

        // SetCommands must run before SetupSelection and GenerateFirmwareVersionText, because
        // those subscriptions can fire at once and the commands must already exist.
        SetCommands();
        SetupSelection();
        GenerateFirmwareVersionText();
    }



    #region Properties

    public ReactiveCommand<Unit, string> GetFirmwareToUpdateAsFileCommand
    {
        get => _getFirmwareToUpdateAsFileCommand;
        set => _getFirmwareToUpdateAsFileCommand = value;
    }

    public ReactiveCommand<Unit, IFirmwareDescription> SelectFirmwareFileCommand
    {
        get => _selectFirmwareFileCommand;
        private set => _selectFirmwareFileCommand = value;
    }

    public ReactiveCommand<string, bool> UpdateFirmwareCommand
    {
        get => _updateFirmwareCommand;
        set => _updateFirmwareCommand = value;
    }

    public ReactiveCommand<Unit, Unit> UpdateFirmwareCancelCommand
    {
        get => _updateFirmwareCancelCommand;
        set => _updateFirmwareCancelCommand = value;
    }

    public bool ShowPreloadedOptionsSelector => _showPreloadedOptionsSelector;

    public IFirmwareDescription DefaultFirmware => _defaultFirmware;

    public ReadOnlyObservableCollection<IFirmwareDescription> Firmwares
    {
        get => _readonlyFirmwares;
        private set => _readonlyFirmwares = value;
    }

    public bool IsUpdatingFirmware => _isUpdatingFirmware.Value;
    public bool IsGettingSelectedFirmwareAsFile => _isGettingSelectedFirmwareAsFile.Value;

    private IFilesystemProvider FilesystemProvider => _filesystemProvider;
    private IRalbenorLogger DialogLogger => _dialogLogger;

    #endregion

    #region Methods

    private void SetCommands()
    {
        SetGetFirmwareToUpdateAsFileCommand();
        // The update command is built before the cancel command because
        // SetUpdateFirmwareCancelCommand reads UpdateFirmwareCommand.IsExecuting.
        SetUpdateFirmwareCommand();
        SetUpdateFirmwareCancelCommand();
        SetSelectFirmwareFileCommand();
    }

    private void SetGetFirmwareToUpdateAsFileCommand()
    {
        // For example, with FirmwareToUpdate set to a resource firmware and no update running,
        // this yields true; it yields false for the placeholder, for null, or while an update is
        // executing.
        var isGettingFirmwareSelectedFromFilesystemObservable = this
            .WhenAnyValue(o => o.FirmwareToUpdate, o => o.IsUpdatingFirmware)
            .Select(o => o is { Item1: not null, Item2 : false } && o.Item1 != DefaultFirmware);

        GetFirmwareToUpdateAsFileCommand = ReactiveCommand.CreateFromTask<string>(GetFirmwareToUpdateAsFile, isGettingFirmwareSelectedFromFilesystemObservable);

        // Each filename the download produces is passed straight into UpdateFirmwareCommand, so
        // one execution of this command leads to download and then update.
        GetFirmwareToUpdateAsFileCommand
            .Subscribe(SendFirmwareToUpdate)
            .AddToCompositeDisposable(Disposables);

        GetFirmwareToUpdateAsFileCommand.ThrownExceptions
            .Subscribe(DialogLogger.LogException)
            .AddToCompositeDisposable(Disposables);
    }

    private void SetUpdateFirmwareCancelCommand()
    {
        // Cancel can run only while UpdateFirmwareCommand is executing.
        UpdateFirmwareCancelCommand = ReactiveCommand.Create(UpdateFirmwareCancel, UpdateFirmwareCommand.IsExecuting);
    }

    private void SetUpdateFirmwareCommand()
    {
        UpdateFirmwareCommand = ReactiveCommand.CreateFromTask<string, bool>(UpdateFirmware);

        UpdateFirmwareCommand
            .ThrownExceptions
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(HandleUpdateFirmwareException);

        // IsUpdatingFirmware mirrors IsExecuting and also disables the download command while an
        // update runs.
        UpdateFirmwareCommand.IsExecuting
            .ToProperty(this, o => o.IsUpdatingFirmware, out _isUpdatingFirmware)
            .AddToCompositeDisposable(Disposables);

        // A false result leaves Message unchanged. A failure reaches the user only as an
        // exception, through HandleUpdateFirmwareException.
        UpdateFirmwareCommand
            .Where(o => o == true)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => Message = UpdateFinishedText)
            .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Logs the exception, then maps known exception types to localized text. The first matching
    /// type wins. Any other type shows its raw Message. For a device-answer error, the raw message
    /// is appended after the localized text with one space.
    /// </summary>
    private void HandleUpdateFirmwareException(Exception ex)
    {
        DialogLogger.LogException(ex);

        var exceptionmessage = ex.Message;
        if (ex is InvalidFirmwareSizeException)
        {
            exceptionmessage = FindLocalizedStringOrReturnTheKey("InvalidFirmwareSize");
        }
        else if (ex is InvalidDeviceAnswerException)
        {
            exceptionmessage = FindLocalizedStringOrReturnTheKey("InvalidDeviceAnswer");
            exceptionmessage += " " + ex.Message;
        }
        else if (ex is CannotWriteFirmwarePageException)
        {
            exceptionmessage = FindLocalizedStringOrReturnTheKey("CannotWriteFirmwarePage");
        }
        else if (ex is TimeoutException)
        {
            exceptionmessage = FindLocalizedStringOrReturnTheKey("DeviceStoppedResponding");
        }
        else if (ex is FormatException)
        {
            exceptionmessage = Localization.FindLocalizedStringOrReturnTheKey("InvalidFirmwareFileFormat");
        }

        Message = exceptionmessage;
    }

    private void SetSelectFirmwareFileCommand()
    {
        SelectFirmwareFileCommand = ReactiveCommand.CreateFromTask<IFirmwareDescription>(SelectFirmwareFile);

        SelectFirmwareFileCommand
            .ThrownExceptions
            .Subscribe(DialogLogger.LogException)
            .AddToCompositeDisposable(Disposables);

        // FileSelected also receives null when the dialog is dismissed; the null filter in
        // SetupSelection stops that null from reaching FirmwareToUpdate.
        SelectFirmwareFileCommand.Subscribe(FileSelected).AddToCompositeDisposable(Disposables);
    }

    private async  Task<string> GetFirmwareToUpdateAsFile(CancellationToken cancellationToken)
    {
        var fileProvider = Services.FilesystemProvider;
        var currentDevice = FirmwareToUpdate;
        // The downloader is chosen by the runtime type of the description. Any other type throws
        // ArgumentOutOfRangeException, which the ThrownExceptions subscription passes to the
        // logger.
        IFirmwareDownloader firmwareDownloader = currentDevice switch
        {
            FileFirmwareDescription => new FirmwareDownloaderFromFilesystem(fileProvider, FirmwareToUpdate),
            ResourceFirmwareDescription => new FirmwareDownloaderFromResources(fileProvider, FirmwareToUpdate),
            _ => throw new ArgumentOutOfRangeException(nameof(FirmwareToUpdate))
        };
        // The progress callback writes UpdatingFirmwareProgress while the download runs.
        var filename = await firmwareDownloader.DownloadFirmwareToFileAsync(SetUpdatingFirmwareProgress,  cancellationToken).ConfigureAwait(false);
        return filename;
    }

    private async Task<IFirmwareDescription?> SelectFirmwareFile(CancellationToken cancellationToken)
    {
        string filename;
        // The constructor flag useSaveFileDialog decides between a browse dialog and a save
        // dialog. Both receive the placeholder's name and the configured extension.
        if (!_openSelectFileExtensionForSave)
        {
            filename = await Services.DialogManager.ShowBrowseFileDialogAsync(DefaultFirmware.Name, _openSelectFileExtension, cancellationToken)
                                 .ConfigureAwait(false);
        }
        else
        {
            filename = await Services.DialogManager.ShowSaveFileDialogAsync(DefaultFirmware.Name, _openSelectFileExtension, cancellationToken)
                                 .ConfigureAwait(false);
        }

        // A null or empty filename from a dismissed dialog produces a null description instead of
        // a file entry.
        if (string.IsNullOrEmpty(filename))
            return null;

        // The description shows only the file name from GetFilename but keeps the full path for
        // the downloader.
        return new FileFirmwareDescription(_filesystemProvider.GetFilename(filename), filename);
    }

    private void SendFirmwareToUpdate(string firmwareFilename)
    {
        CommandExecutor.ExecuteCommand(_updateFirmwareCommand, firmwareFilename);
    }

    private async Task<bool> UpdateFirmware(string filename, CancellationToken cancellationToken)
    {
        // A cancelled CancellationTokenSource cannot be reset, so a fresh one is created;
        // otherwise an earlier cancel would abort every later update at once.
        if (_internalTokenSource.IsCancellationRequested)
            _internalTokenSource = new CancellationTokenSource();
        // Linking means that either the command's own cancellation or UpdateFirmwareCancel stops
        // the update; the linked source is disposed once the awaited call ends.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _internalTokenSource.Token);
        return await _updateFirmware.Invoke(filename, source.Token).ConfigureAwait(false);
    }

    private void UpdateFirmwareCancel()
    {
        _internalTokenSource.Cancel();
    }

    private void FileSelected(IFirmwareDescription firmware)
    {
        FirmwareFromFile = firmware;
    }

    private void SetUpdatingFirmwareProgress(int progress)
    {
        UpdatingFirmwareProgress = progress;
    }

    /// <summary>
    /// A null sequence is ignored. Entries are appended after the existing ones without any
    /// duplicate check, and the version status is recalculated because the latest-version test
    /// depends on the list.
    /// </summary>
    public void AddFirmwaresForSelection(IEnumerable<IFirmwareDescription> firmwares)
    {
        if (firmwares != null)
        {
            foreach (var newFirmware in firmwares)
            {
                _firmwares.Add(newFirmware);
            }
        }

        RecalculateFirmwareUpdateStatus();
    }

    public void SetFirmwaresForSelection(IEnumerable<IFirmwareDescription> firmwares)
    {
        // Clear current firmwares
        SelectedFirmware = null;
        // The list is rebuilt with the placeholder first again. Clearing SelectedFirmware
        // beforehand means the list control no longer holds a selection while its items are
        // removed.
        _firmwares.Clear();
        _firmwares.Add(DefaultFirmware);
        AddFirmwaresForSelection(firmwares);
        // Because SelectedFirmware changes from null back to the placeholder, WhenAnyValue emits
        // again and FirmwareToUpdate returns to the placeholder.
        SelectedFirmware = DefaultFirmware;
    }

    private void SetupSelection()
    {
        // The list selection and the file selection both write FirmwareToUpdate, and the one that
        // changes last wins. Nulls are filtered out, so clearing either source leaves
        // FirmwareToUpdate as it was.
        this.WhenAnyValue(o => o.FirmwareFromFile)
            .Where(o => o != null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(SetSelectedFirmware)
            .AddToCompositeDisposable(Disposables);

        this.WhenAnyValue(o=>o.SelectedFirmware)
            .Where(o => o != null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(SetSelectedFirmware)
            .AddToCompositeDisposable(Disposables);


        void SetSelectedFirmware(IFirmwareDescription? srcSelection)
        {
            FirmwareToUpdate = srcSelection;
        }
    }

    private void GenerateFirmwareVersionText()
    {
        // WhenAnyValue emits once on subscribe and then on every change to major or minor, so the
        // status is also computed at construction.
        this.WhenAnyValue(o => o.DeviceFirmwareMajor, o => o.DeviceFirmwareMinor)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RecalculateFirmwareUpdateStatus())
            .AddToCompositeDisposable(Disposables);
    }

    private void RecalculateFirmwareUpdateStatus()
    {
        // A major version of 0 or below is treated as "no device known", which blanks the version
        // text and the warning.
        var hasDevice = DeviceFirmwareMajor > 0;

        int latestMinorForMajor = -1;
        // Finds the highest minor version among entries that share the device's major. For
        // example, if those entries are 2.1 and 2.3 and the device reports 2.2, the result is 3,
        // and since 2 is below 3 the device is not latest.
        foreach (var fw in _firmwares)
        {
            if (fw.MajorVersion == DeviceFirmwareMajor && fw.MinorVersion > latestMinorForMajor)
            {
                latestMinorForMajor = fw.MinorVersion;
            }
        }

        if (latestMinorForMajor < 0)
        {
            // No firmware exact match available for the device's major version.
            // Consider the device "latest" if its major is at or above the highest
            // available firmware major with its minor at or above that firmware's minor.
            int highestMajor = 0;
            int highestMinorForHighestMajor = 0;
            // For example, with entries 3.0 and 2.5 the loop keeps 3.0. A device at 4.1 counts as
            // latest, while a device at 1.9 does not.
            foreach (var fw in _firmwares)
            {
                if (fw.MajorVersion > highestMajor
                    || (fw.MajorVersion == highestMajor && fw.MinorVersion > highestMinorForHighestMajor))
                {
                    highestMajor = fw.MajorVersion;
                    highestMinorForHighestMajor = fw.MinorVersion;
                }
            }
            IsLatestFirmware = hasDevice
                && (DeviceFirmwareMajor > highestMajor
                    || (DeviceFirmwareMajor == highestMajor && DeviceFirmwareMinor >= highestMinorForHighestMajor));
        }
        else
        {
            // An exact major match compares only the minor versions, so 2.3 against a best of 2.3
            // counts as latest.
            IsLatestFirmware = hasDevice && DeviceFirmwareMinor >= latestMinorForMajor;
        }

        // For example, a device at 2.3 that is latest shows "v2.3 (…)" with the localized "Latest"
        // text, or the key itself if no translation is found.
        var latestSuffix = IsLatestFirmware ? " (" + FindLocalizedStringOrReturnTheKey("Latest") + ")" : string.Empty;
        CurrentVersionText = hasDevice
            ? $"v{DeviceFirmwareMajor}.{DeviceFirmwareMinor}{latestSuffix}"
            : string.Empty;

        // The warning appears only when a device version is known and is not the latest.
        ShowUpdateWarning = hasDevice && !IsLatestFirmware;
    }
    #endregion

    public override void Dispose()
    {
        base.Dispose();
        // Runs the cancel command before the subscriptions are disposed, so any update still
        // running gets its cancellation request; its can-execute rule allows this only while an
        // update is executing.
        CommandExecutor.ExecuteReactiveCommandWithDefaultUnit(UpdateFirmwareCancelCommand);
        Disposables.Dispose();
    }
}
