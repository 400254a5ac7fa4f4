using System.Text.Json;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using RALBENOR.Behaviors;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;


namespace RALBENOR.Dialogs;

/// <summary>
/// ViewModel for the custom fixture creation dialog — a tab editor that holds every mode
/// of a fixture family. The Channels collection shows the active mode's channel set;
/// switching modes flushes the visible edits into the previous mode and reloads the next.
/// </summary>
public sealed partial class CustomFixtureDialogViewModel : ReactiveObject
{
    private readonly string channelShortLabel;

    private readonly ICustomFixtureProvider fixtureProvider;

    [Reactive] private string fixtureName = string.Empty;
    [Reactive] private CustomFixtureChannelViewModel selectedChannel;
    [Reactive] private string newMappingName;
    [Reactive] private double newMappingMin = 0;
    [Reactive] private double newMappingMax = 255;

    [Reactive] private bool hasChannels;
    [Reactive] private bool hasSelectedChannel;
    [Reactive] private string nameMatchHint;
    [Reactive] private bool hasNameMatch;
    [Reactive] private CustomFixtureModeViewModel activeMode;
    [Reactive] private bool canRemoveMode;

    private readonly List<Guid> deletedModeIds = [];
    /// <summary>
    /// Ids of every persisted mode in the family being edited (loaded). Name-collision
    /// exclusion skips these, so renaming to one's own family name does not flag a conflict.
    /// </summary>
    private readonly HashSet<Guid> familyMemberIds = [];

    public ObservableCollection<CustomFixtureChannelViewModel> Channels { get; } = [];

    /// <summary>All modes of this fixture family, in tab order.</summary>
    public ObservableCollection<CustomFixtureModeViewModel> Modes { get; } = [];

    public ChannelType[] ChannelTypes { get; } = Enum.GetValues<ChannelType>().OrderBy(t => (int)t).ToArray();

    public ICommand AddChannelCommand { get; }
    public ICommand RemoveChannelCommand { get; }
    public ICommand ReorderChannelCommand { get; }
    public ICommand AddMappingCommand { get; }
    public ICommand RemoveMappingCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand AddModeCommand { get; }
    public ICommand RemoveModeCommand { get; }
    public ILocalizationViewModel Localization { get; set; }

    public ICommand SelectModeCommand { get; }

    private string NewModeName() => Localization?.FindLocalizedStringOrReturnTheKey("CustomFixtureModeNew") ?? "New";

    /// <summary>Requests the caller's existing-fixture open against <see cref="RequestedOpenExistingName"/> and closes this dialog.</summary>
    public ICommand OpenExistingCommand { get; }
    /// <summary>
    /// Name of the existing fixture to open once the dialog closes on CloseRequested —
    /// this dialog's FixtureName.
    /// </summary>
    [Reactive] private string requestedOpenExistingName;

    [Reactive] private bool closeRequested;

    [Reactive] private bool wasSaved;

    /// <summary>
    /// The Save outcome: every non-empty mode of the fixture family, plus the ids of modes
    /// the user removed. Read by the caller once the dialog closes.
    /// </summary>
    public CustomFixtureFamilyResult FamilyResult { get; private set; }

    public CustomFixtureDialogViewModel() : this("ch") { }

    public CustomFixtureDialogViewModel(string channelShortLabel)
    {
        this.channelShortLabel = channelShortLabel;

        AddChannelCommand = ReactiveCommand.Create(AddChannel);
        RemoveChannelCommand = ReactiveCommand.Create<CustomFixtureChannelViewModel>(RemoveChannel);
        ReorderChannelCommand = ReactiveCommand.Create<ReorderCommandParameter>(ReorderChannel);
        AddMappingCommand = ReactiveCommand.Create(AddMapping);
        RemoveMappingCommand = ReactiveCommand.Create<CustomChannelMappingViewModel>(RemoveMapping);
        AddModeCommand = ReactiveCommand.Create(AddMode);
        RemoveModeCommand = ReactiveCommand.Create<CustomFixtureModeViewModel>(RemoveMode);
        SelectModeCommand = ReactiveCommand.Create<CustomFixtureModeViewModel>(SwitchToMode);
        OpenExistingCommand = ReactiveCommand.Create(OpenExisting);

        // Save needs a non-blank name, at least one visible channel and no clash with another
        // fixture's name.
        var canSave = this.WhenAnyValue(t => t.FixtureName, o => o.HasChannels, o => o.HasNameMatch,
            (name, has, match) => !string.IsNullOrWhiteSpace(name) && has && !match);
        SaveCommand = ReactiveCommand.Create(Save, canSave);

        // Runs on every add, remove, move and clear, keeping the 1-based Index labels and the
        // active tab's channel count in step with the visible list.
        Channels.CollectionChanged += (_, _) =>
        {
            HasChannels = Channels.Count > 0;
            ReassignChannelIndices();
            if (ActiveMode is not null) ActiveMode.ChannelCount = Channels.Count;
        };
        this.WhenAnyValue(t => t.SelectedChannel).Subscribe(channel => HasSelectedChannel = channel is not null);
    }

    /// <summary>
    /// Creates a dialog that can detect fixture-name collisions against the current
    /// library. <paramref name="fixtureProvider"/> may be null — the dialog then behaves
    /// exactly like the parameterless constructor (HasNameMatch simply stays false).
    /// </summary>
    public CustomFixtureDialogViewModel(ICustomFixtureProvider fixtureProvider)
        : this(fixtureProvider, channelShortLabel: "ch")
    {
    }

    public CustomFixtureDialogViewModel(ICustomFixtureProvider fixtureProvider, string channelShortLabel)
        : this(channelShortLabel)
    {
        this.fixtureProvider = fixtureProvider;

        // Re-check the collision on every name change (throttled), so the hint and the
        // Save command update live.
        this.WhenAnyValue(o => o.FixtureName)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(name => CheckNameCollision(name));
    }

    /// <summary>
    /// Populates the dialog from the family modes at <paramref name="modes"/> — every CustomFixtureV2 of an
    /// existing family (one per mode). Empty list = new family with a single blank "New" tab.
    /// </summary>
    public void LoadFamily(IReadOnlyList<CustomFixtureV2> modes)
    {
        Modes.Clear();
        deletedModeIds.Clear();
        familyMemberIds.Clear();
        // Writes the field directly so the following SwitchToMode does not flush the previous
        // dialog contents into a stale mode before Channels is cleared.
        activeMode = null;
        // Clearing Channels here runs the CollectionChanged handler while no mode is active, so no
        // ChannelCount is written to an old tab.
        Channels.Clear();

        if (modes.Count == 0)
        {
            FixtureName = string.Empty;
            var blankTab = new CustomFixtureModeViewModel(channelShortLabel, NewModeName());
            Modes.Add(blankTab);
            SwitchToMode(blankTab);
            UpdateModeCommands();
            return;
        }

        // All family modes share one name, so the first mode's name stands for the family.
        FixtureName = modes[0].Name;
        // Tabs are ordered by channel count, so the first tab, which becomes active, is the mode
        // with the fewest channels; ties keep the input order.
        foreach (CustomFixtureV2 mode in modes.OrderBy(m => m.Channels.Length)) // smallest mode = condensed first
        {
            var tab = new CustomFixtureModeViewModel(channelShortLabel, NewModeName()) { ExistingId = mode.Id, ChannelCount = mode.Channels.Length };
            foreach (CustomFixtureChannel ch in mode.Channels)
            {
                tab.Channels.Add(NewChannelVm(ch));
            }
            Modes.Add(tab);
            familyMemberIds.Add(mode.Id);
        }
        SwitchToMode(Modes[0]);
        UpdateModeCommands();
    }

    private void AddMode()
    {
        FlushVisibleChannels();
        var tab = new CustomFixtureModeViewModel(channelShortLabel, NewModeName());
        Modes.Add(tab);
        SwitchToMode(tab);
        UpdateModeCommands();
    }

    private void RemoveMode(CustomFixtureModeViewModel mode)
    {
        // A family always keeps at least one tab, so removing the last one is ignored;
        // CanRemoveMode mirrors this rule for the UI.
        if (Modes.Count <= 1) return;

        bool wasActive = ReferenceEquals(mode, ActiveMode);
        int index = Modes.IndexOf(mode);

        // Queue for deletion on Save (unsaved new modes just drop the tab).
        if (mode.ExistingId is { } existingId) deletedModeIds.Add(existingId);
        Modes.Remove(mode);
        if (wasActive)
        {
            // Picks the tab that slid into the removed slot, or the new last tab when the removed
            // one was last; for example removing index 2 of 3 tabs leaves 2 and falls back to
            // index 1.
            CustomFixtureModeViewModel fallback = Modes[Math.Min(index, Modes.Count - 1)];
            // Clearing the backing field bypasses the ActiveMode property, so SwitchToMode sees no
            // active mode and FlushVisibleChannels returns early instead of writing the removed
            // tab's channels back into it.
            activeMode = null; // skip the flush — this visual state is about to be discarded
            SwitchToMode(fallback);
        }
        UpdateModeCommands();
    }

    private void SwitchToMode(CustomFixtureModeViewModel target)
    {
        // Switching to the already active mode must not clear and reload Channels, which would
        // reset the selected channel.
        if (ReferenceEquals(target, ActiveMode)) return;

        // Flush must happen before ActiveMode changes, otherwise the visible edits would be
        // written into the target mode.
        FlushVisibleChannels();

        ActiveMode = target;
        foreach (CustomFixtureModeViewModel m in Modes) m.IsActive = ReferenceEquals(m, target);

        // Clearing and refilling Channels fires CollectionChanged, which renumbers indices and
        // sets the new ActiveMode's ChannelCount to match.
        Channels.Clear();
        foreach (CustomFixtureChannelViewModel c in target.Channels) Channels.Add(c);
        SelectedChannel = Channels.Count > 0 ? Channels[0] : null;
    }

    private void FlushVisibleChannels()
    {
        if (ActiveMode is null) return;
        ActiveMode.Channels.Clear();
        // Overwrite rather than append: the visible Channels list is the live copy of the mode's
        // channels, so the mode's own list is replaced with it wholesale, including any reorder or
        // removal made while it was visible.
        ActiveMode.Channels.AddRange(Channels);
        ActiveMode.ChannelCount = Channels.Count;
    }

    private void UpdateModeCommands() => CanRemoveMode = Modes.Count > 1;

    /// <summary>Builds an editable channel view model from a stored channel.</summary>
    private CustomFixtureChannelViewModel NewChannelVm(CustomFixtureChannel ch)
    {
        var channel = new CustomFixtureChannelViewModel
        {
            Name = ch.Name,
            ChannelType = ch.ChannelType,
            DefaultValue = ch.DefaultValue,
        };
        // Each channel's delete command captures its own view model, so it removes that instance
        // from whatever list is currently visible.
        channel.DeleteCommand = ReactiveCommand.Create(() => RemoveChannel(channel));
        foreach (CustomChannelMapping m in ch.Mappings)
        {
            channel.Mappings.Add(new CustomChannelMappingViewModel(m.Name, m.MinValue, m.MaxValue));
        }
        return channel;
    }

    private void AddChannel()
    {
        var channel = new CustomFixtureChannelViewModel
        {
            Name = "New Channel", ChannelType = default, Index = Channels.Count + 1,
        };
        channel.DeleteCommand = ReactiveCommand.Create(() => RemoveChannel(channel));
        Channels.Add(channel);
        SelectedChannel = channel;
    }

    private void RemoveChannel(CustomFixtureChannelViewModel channel)
    {
        bool removingSelected = ReferenceEquals(SelectedChannel, channel);
        Channels.Remove(channel);
        // Selection moves to the first remaining channel, or to null when the list is now empty.
        if (removingSelected) SelectedChannel = Channels.FirstOrDefault();
    }

    private void ReorderChannel(ReorderCommandParameter parameter)
    {
        Channels.Move(parameter.FromIndex, parameter.ToIndex);
    }

    private void AddMapping()
    {
        if (SelectedChannel is null) return;

        var mapping = new CustomChannelMappingViewModel(
            string.IsNullOrWhiteSpace(NewMappingName) ? null : NewMappingName,
            (byte)Math.Clamp(NewMappingMin, 0, 255),
            (byte)Math.Clamp(NewMappingMax, 0, 255));

        SelectedChannel.Mappings.Add(mapping);
        // Resets the entry fields to their initial state, a full 0 to 255 range, for the next
        // mapping.
        NewMappingName = null;
        NewMappingMin = 0;
        NewMappingMax = 255;
    }

    private void RemoveMapping(CustomChannelMappingViewModel mapping)
    {
        SelectedChannel?.Mappings.Remove(mapping);
    }

    private void Save()
    {
        FlushVisibleChannels();

        // Empty modes are dropped from the result; modes never saved get the default Guid as Id,
        // leaving it to the caller to assign one.
        List<CustomFixtureV2> modes = Modes.Where(m => !m.IsEmpty).Select(m => new CustomFixtureV2
            {
                Id = m.ExistingId ?? default,
                Name = FixtureName,
                Channels = ToChannelArray(m.Channels),
                Version = 2,
            }).ToList();

        // Copies the deleted ids into a new collection so later edits to the dialog's list do not
        // change the returned result.
        FamilyResult = new CustomFixtureFamilyResult { Modes = modes, DeletedModeIds = [.. deletedModeIds] };
        WasSaved = true;
    }

    private static CustomFixtureChannel[] ToChannelArray(IEnumerable<CustomFixtureChannelViewModel> channels) => channels.Select(c => new CustomFixtureChannel
    {
        Name = c.Name,
        ChannelType = c.ChannelType,
        DefaultValue = c.DefaultValue,
        Mappings = c.Mappings.Select(m => new CustomChannelMapping { Name = m.Name, MinValue = m.MinValue, MaxValue = m.MaxValue }).ToArray(),
    }).ToArray();

    /// <summary>
    /// Exports the family being edited to a file the user picks. Nothing is written when no mode
    /// has a usable name (it becomes the suggested file name) or the picker is cancelled.
    /// </summary>
    public async Task ExportInDialog()
    {
        var family = BuildFamily();
        if (family.Length == 0 || string.IsNullOrWhiteSpace(family[0].Name))
            return;

        var extension = (App.Services.GetService(typeof(IAssistant)) as IAssistant)?.CustomFixtureShareFileExtension ?? "femu";
        var title = Localization?.FindLocalizedStringOrReturnTheKey("CustomFixtureExportTitle") ?? "Export Custom Fixture";
        var dialogManager = (IDialogManager)App.Services.GetService(typeof(IDialogManager))!;
        var path = await dialogManager.ShowSaveFileDialogAsync(title, extension, family[0].Name, CancellationToken.None);
        if (string.IsNullOrEmpty(path))
            return;

        // A write that fails (read-only, locked or full location) is shown to the user instead of
        // escaping the async void click handler.
        try
        {
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(family, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await dialogManager.ShowNotificationAsync(title, ex.Message, CancellationToken.None);
        }
    }

    /// <summary>
    /// Editor-preview family — every non-empty mode of the family as a
    /// <see cref="CustomFixtureV2"/>, so a tab-bar mode switch changes the previewed fixture too.
    /// </summary>
    public CustomFixtureV2[] BuildFamily()
    {
        // The preview also needs the visible edits, so it flushes them into the active mode first,
        // as Save does.
        FlushVisibleChannels();
        return Modes.Where(m => !m.IsEmpty)
            .Select(m => new CustomFixtureV2
            {
                // Fresh ids for unsaved tabs, so each previewed mode stays distinct.
                Id = m.ExistingId ?? Guid.NewGuid(),
                Name = FixtureName,
                Channels = ToChannelArray(m.Channels),
                Version = 2,
            }).ToArray();
    }

    public void CheckNameCollision(string name)
    {
        // Without a provider, or with a blank name, there is nothing to compare against, so any
        // previous hint is cleared.
        if (fixtureProvider is null || string.IsNullOrWhiteSpace(name))
        {
            HasNameMatch = false;
            NameMatchHint = null;
            return;
        }

        // Comparison ignores case, so "Wash" clashes with "WASH"; fixtures in the family being
        // edited are skipped so keeping or reusing its own name is not flagged.
        bool hasMatch = fixtureProvider.GetAllFixturesV2()
            .Any(fixture => string.Equals(fixture.Name, name, StringComparison.OrdinalIgnoreCase)
                            && !familyMemberIds.Contains(fixture.Id));

        HasNameMatch = hasMatch;
        NameMatchHint = hasMatch
            ? string.Format(Localization?.FindLocalizedStringOrReturnTheKey("CustomFixtureNameMatchHint") ?? "You already have a custom fixture named '{0}' — open it to add a mode", name)
            : null;
    }

    private void ReassignChannelIndices()
    {
        for (var i = 0; i < Channels.Count; i++)
            Channels[i].Index = i + 1;
    }

    private void OpenExisting()
    {
        // The caller reads this name after CloseRequested becomes true to open the matching
        // existing fixture.
        RequestedOpenExistingName = FixtureName;
        CloseRequested = true;
    }
}
