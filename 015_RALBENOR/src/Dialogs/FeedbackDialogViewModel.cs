/*
 * Drives the feedback form: reactive properties hold the description, category, contact choice and
 * whether to attach the loaded show, and three commands select a category, submit or cancel.
 * Submitting builds a request, can export the loaded show into memory, and sends it through the
 * cloud service. When the service returns null, the request is queued locally, and the user is
 * notified either way. IsSubmitting feeds the submit command's guard, so a second submit cannot
 * start while one is running. WasSubmitted and WasCancelled are flags the view can observe, and
 * analytics calls are wrapped so they cannot break the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using RalvoVo.Contracts.Analytics;
using RalvoVo.Contracts.Common;
using RalvoVo.Contracts.Feedback;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Services;
using RALBENOR.Models;
using RALBENOR.Services;
using RALBENOR.Services.Cloud;
using RALBENOR.Utils.Analytics;
using RALBENOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RalbenorFeedbackCategory = RalvoVo.Contracts.Feedback.FeedbackCategory;
using RalbenorBreadcrumb = RalvoVo.Contracts.Common.BreadcrumbEntry;

namespace RALBENOR.Dialogs;

/// <summary>
/// View model for the feedback dialog. Handles form state, screenshot attachment, file sharing,
/// submission via RalvoVo, and local notification on success/failure.
/// </summary>
public sealed partial class FeedbackDialogViewModel : ReactiveObject
{
    /// <summary>
    /// The ReactiveUI source generator turns each [Reactive] field into a public property that
    /// raises change notifications, such as Description and SelectedCategory used below.
    /// </summary>
    [Reactive] private string _description = string.Empty;
    [Reactive] private string _selectedCategory = string.Empty;
    [Reactive] private bool _contactConsent;
    [Reactive] private string _contactEmail = string.Empty;
    /// <summary>
    /// Defaults to true, so the loaded show is attached unless the user turns this off.
    /// </summary>
    [Reactive] private bool _shareShowFile = true;
    [Reactive] private bool _isSubmitting;
    /// <summary>
    /// Set after a submission that reached the service and after one that was only queued for
    /// retry.
    /// </summary>
    [Reactive] private bool _wasSubmitted;
    [Reactive] private bool _wasCancelled;

    /// <summary>
    /// Decoded once in the constructor and stays null when no screenshot bytes were given.
    /// </summary>
    private readonly Bitmap? _screenshotPreview;
    private readonly ILocalizationViewModel _localization;
    /// <summary>
    /// The raw PNG bytes are kept apart from the preview because these bytes are what gets sent or
    /// queued.
    /// </summary>
    private readonly byte[]? _screenshotPng;
    private readonly IRalvoVoService _cloudService;
    private readonly PendingFeedbackQueue _pendingQueue;
    private readonly IAppSettings _appSettings;
    private readonly INotificationService _notificationService;
    private readonly IShowArchive _showArchive;
    private readonly IShowManager _showManager;
    private readonly IRalbenorLogger _logger;
    private readonly ICommand _submitCommand;
    private readonly ICommand _cancelCommand;
    private readonly ICommand _selectCategoryCommand;

    /// <summary>
    /// Categories are plain strings, and these three values must match what SelectCategoryCommand
    /// receives and the switch in SubmitAsync. Any other non-empty string passes the submit guard
    /// and is sent as General.
    /// </summary>
    public bool IsGeneralSelected => SelectedCategory == "General";
    public bool IsBugSelected => SelectedCategory == "Bug";
    public bool IsFeatureRequestSelected => SelectedCategory == "FeatureRequest";

    public Bitmap? ScreenshotPreview => _screenshotPreview;
    public ILocalizationViewModel Localization => _localization;
    public ICommand SubmitCommand => _submitCommand;
    public ICommand CancelCommand => _cancelCommand;
    public ICommand SelectCategoryCommand => _selectCategoryCommand;

    public FeedbackDialogViewModel(byte[]? screenshotPng, IRalvoVoService cloudService, PendingFeedbackQueue pendingQueue, IAppSettings appSettings, INotificationService notificationService, ILocalizationViewModel localization, IShowArchive showArchive, IShowManager showManager, IRalbenorLogger logger)
    {
        _screenshotPng = screenshotPng;
        _cloudService = cloudService;
        _pendingQueue = pendingQueue;
        _appSettings = appSettings;
        _notificationService = notificationService;
        _localization = localization;
        _showArchive = showArchive;
        _showManager = showManager;
        _logger = logger;

        // Prefills the contact email from the license email, and the user can still edit it.
        if (!string.IsNullOrEmpty(_appSettings.LicenseEmail))
        {
            ContactEmail = _appSettings.LicenseEmail;
        }

        if (screenshotPng != null)
        {
            using var stream = new MemoryStream(screenshotPng);
            _screenshotPreview = new Bitmap(stream);
        }

        // The Is*Selected properties are computed, so nothing announces their change by itself.
        // This subscription re-raises all three whenever SelectedCategory changes.
        this.WhenAnyValue(x => x.SelectedCategory)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(IsGeneralSelected));
                this.RaisePropertyChanged(nameof(IsBugSelected));
                this.RaisePropertyChanged(nameof(IsFeatureRequestSelected));
            });

        _selectCategoryCommand = ReactiveCommand.Create<string>(category => SelectedCategory = category);

        // Submit is enabled only with a non-blank description, a chosen category and no submit in
        // progress. For example, description "   " with category "Bug" gives false because the
        // description is whitespace only.
        var canSubmit = this.WhenAnyValue(
            x => x.Description,
            x => x.SelectedCategory,
            x => x.IsSubmitting,
            (description, category, submitting) =>
                !string.IsNullOrWhiteSpace(description) && !string.IsNullOrEmpty(category) && !submitting);

        _submitCommand = ReactiveCommand.CreateFromTask(SubmitAsync, canSubmit);
        _cancelCommand = ReactiveCommand.Create(() =>
        {
            // The abandon event records only the description length and whether a category was
            // picked, never the text itself.
            Track(AnalyticsEvents.FeedbackFormAbandoned, new Dictionary<string, object>
            {
                ["description_length"] = Description?.Length ?? 0,
                ["category_selected"] = !string.IsNullOrEmpty(SelectedCategory),
            });
            WasCancelled = true;
        });

        Track(AnalyticsEvents.FeedbackFormOpened);
    }

    /// <summary>
    /// Every event gets page and group keys. Caller properties are copied afterward, so a caller
    /// key with the same name replaces them. The analytics service is resolved from App.Services on
    /// each call.
    /// </summary>
    private static void Track(AnalyticsEventDef evt, Dictionary<string, object>? props = null)
    {
        try
        {
            var scoped = new Dictionary<string, object> { ["page"] = "feedback", ["group"] = "feedback_form" };
            if (props != null)
            {
                foreach (var kvp in props) scoped[kvp.Key] = kvp.Value;
            }
            App.Services.GetRequiredService<IAnalyticsService>().Track(evt, scoped);
        }
        catch
        {
            // Analytics must never throw from the feedback path.
        }
    }

    private async Task SubmitAsync()
    {
        // Setting this makes canSubmit false, which disables the command until the finally block
        // clears it.
        IsSubmitting = true;

        try
        {
            // Any category other than Bug or FeatureRequest, including unexpected strings, maps to
            // General.
            var categoryEnum = SelectedCategory switch
            {
                "Bug" => RalbenorFeedbackCategory.Bug,
                "FeatureRequest" => RalbenorFeedbackCategory.FeatureRequest,
                _ => RalbenorFeedbackCategory.General
            };

            var request = new FeedbackRequest
            {
                Description = Description,
                Category = categoryEnum,
                ContactConsent = ContactConsent,
                ContactEmail = ContactEmail,
                AppVersion = _appSettings.ApplicationVersionNumber ?? "unknown",
                Os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
                InstanceId = _appSettings.ApplicationInstanceId,
                SubmittedAt = DateTimeOffset.UtcNow,
                Breadcrumbs = CaptureBreadcrumbs(),
            };

            byte[]? showBytes = null;
            string? showFileName = null;

            // A show with a name but a failed or oversized export is sent with a file name and
            // null bytes.
            if (ShareShowFile)
            {
                showFileName = _showManager.LoadedShow?.Name;
                showBytes = ExportShowAsBytes();
                // Name and bytes are looked up separately, so the name can be set while the bytes
                // are null (export failed, too large, or name empty); the name gets the .ralbenor
                // suffix only when a show is loaded.
                if (showFileName != null) showFileName += ".ralbenor";
            }

            // A null response is handled as a failed delivery, while an exception from the call
            // goes to the catch block.
            var response = await _cloudService.SubmitFeedbackAsync(
                request, _screenshotPng, showBytes, showFileName);

            if (response != null)
            {
                _notificationService.Notify(
                    _localization.FindLocalizedStringOrReturnTheKey("FeedbackSubmittedTitle"),
                    _localization.FindLocalizedStringOrReturnTheKey("FeedbackSubmittedMessage"),
                    NotificationLevel.Success);
            }
            else
            {
                // Submit failed; queue for retry.
                await _pendingQueue.EnqueueAsync(request, _screenshotPng, showBytes, showFileName);
                _notificationService.Notify(
                    _localization.FindLocalizedStringOrReturnTheKey("FeedbackSavedTitle"),
                    _localization.FindLocalizedStringOrReturnTheKey("FeedbackSavedMessage"),
                    NotificationLevel.Information);
            }

            // Reached on both the delivered path and the queued path, so the form counts as
            // submitted in both cases.
            WasSubmitted = true;

            Track(AnalyticsEvents.FeedbackFormSubmitted, new Dictionary<string, object>
            {
                ["category"] = categoryEnum.ToString(),
                ["description_length"] = Description?.Length ?? 0,
                ["share_show_file"] = ShareShowFile,
                ["contact_consent"] = ContactConsent,
                ["queued_for_retry"] = response == null,
            });
        }
        catch (Exception ex)
        {
            // On an exception nothing is queued and WasSubmitted stays false, and because
            // IsSubmitting is reset in finally, the user can try again.
            _logger.LogException(ex);
            _notificationService.Notify(
                _localization.FindLocalizedStringOrReturnTheKey("FeedbackErrorTitle"),
                _localization.FindLocalizedStringOrReturnTheKey("FeedbackErrorMessage"),
                NotificationLevel.Error);
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Exports the loaded show to a unique temporary file, reads it into memory and deletes the
    /// file. It returns null when no show is loaded, the export produced no file, the result is
    /// over the size limit, or any exception occurs.
    /// </summary>
    private byte[]? ExportShowAsBytes()
    {
        try
        {
            var showName = _showManager.LoadedShow?.Name;
            if (string.IsNullOrEmpty(showName))
            {
                return null;
            }

            // The GUID gives each call its own temporary path, so repeated submissions do not
            // collide on one file.
            var tempPath = Path.Combine(Path.GetTempPath(), $"ralbenor-feedback-{Guid.NewGuid()}.ralbenor");

            _showArchive.Export(showName, tempPath);

            if (!File.Exists(tempPath))
            {
                return null;
            }

            var bytes = File.ReadAllBytes(tempPath);
            // The file is deleted before the size check, so an oversized export is removed as
            // well.
            File.Delete(tempPath);

            // The limit is 25 × 1024 × 1024 = 26,214,400 bytes. A 30,000,000-byte export is
            // skipped and logged as 28MB because of integer division.
            if (bytes.Length > 25 * 1024 * 1024)
            {
                _logger.LogInfo($"Show file too large ({bytes.Length / 1024 / 1024}MB), skipping");
                return null;
            }

            return bytes;
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            return null;
        }
    }


    /// <summary>
    /// Snapshot of the in-memory breadcrumb ring at submit time, trimmed to the last 20 entries.
    /// </summary>
    private List<RalbenorBreadcrumb> CaptureBreadcrumbs()
    {
        // Copies the last 20 entries into the contract breadcrumb type, so the request holds its
        // own list taken at submit time.
        return Breadcrumbs.GetLast(20)
            .Select(b => new RalbenorBreadcrumb
            {
                Category = b.Category,
                Operation = b.Operation,
                Detail = b.Detail,
                RelativeMs = b.RelativeMs,
            })
            .ToList();
    }
}
