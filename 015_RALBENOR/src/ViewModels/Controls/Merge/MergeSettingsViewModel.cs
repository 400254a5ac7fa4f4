using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Merge;
using RALBENOR.Merge.Contributors;
using ReactiveUI;
using System.Collections.ObjectModel;

namespace RALBENOR.ViewModels.Controls.Merge;

/// <summary>
/// View model for the merge settings flyout. Provides contributor discovery, blend mode configuration,
/// and priority ordering for the DMX merge pipeline.
/// </summary>
public sealed class MergeSettingsViewModel : ReactiveObject
{
    private readonly IMergeService _mergeService;
    private readonly Preferences _preferences;
    private readonly ObservableCollection<ContributorRowViewModel> _contributors = new();

    /// <summary>All contributors, sorted by default priority.</summary>
    public ObservableCollection<ContributorRowViewModel> Contributors => _contributors;

    public MergeSettingsViewModel(IMergeService mergeService, Preferences preferences)
    {
        _mergeService = mergeService ?? throw new ArgumentNullException(nameof(mergeService));
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));

        LoadContributors();
    }

    /// <summary>
    /// Refreshes the contributor list from the merge service, syncing each row's blend mode from its contributor.
    /// </summary>
    public void LoadContributors()
    {
        // Rows are rebuilt from scratch, so earlier row instances stop tracking the list after a
        // reload.
        _contributors.Clear();

        var service = _mergeService;
        var contributors = service.GetContributors();

        var rows = new List<ContributorRowViewModel>();

        // Programmer contributors are kept as rows even though their blend-mode selector is
        // hidden.
        foreach (var contributor in contributors)
        {
            // Exclude FaderBase — the master fader isn't a merge input.
            if (contributor.SourceType is SourceType.FaderBase)
                continue;

            // Each row is synced before it is added, so its initial BlendMode matches the
            // contributor without firing change events.
            var row = new ContributorRowViewModel(contributor);
            row.SyncFromContributor();
            rows.Add(row);
        }

        // Sort by default priority (highest first)
        rows.Sort((a, b) => b.Contributor.DefaultPriority.CompareTo(a.Contributor.DefaultPriority));

        foreach (var row in rows)
            _contributors.Add(row);
    }

    /// <summary>
    /// Persists the current contributor blend-mode list to preferences.
    /// </summary>
    public void OnBlendModeChanged()
    {
        // Preferences are written before the service is told to invalidate, so the saved list is
        // already current when the order is rebuilt.
        SaveContributors();
        _mergeService.InvalidateContributorOrder();
    }

    private void SaveContributors()
    {
        var settings = new List<MergeContributorSettings>();

        // One entry per listed row in display order; FaderBase was never loaded, so it never
        // appears in the saved settings.
        foreach (var row in _contributors)
        {
            settings.Add(new MergeContributorSettings
            {
                SourceTypeValue = (int)row.SourceType,
                Name = row.DisplayName,
                BlendModeValue = (int)row.BlendMode,
            });
        }

        // Replaces the whole saved list rather than merging with existing entries.
        _preferences.MergeContributorSettings = settings;
    }

    private static void ApplyPriorityOverride(IContributor contributor, MergeContributorSettings setting)
    {
        switch (contributor)
        {
            case ContributorBase cb:
                cb.SetEffectiveBlendMode(setting.BlendModeValue);
                break;
            case AudioContributor a:
                a.SetEffectiveBlendMode(setting.BlendModeValue);
                break;
            case VstContributor v:
                v.SetEffectiveBlendMode(setting.BlendModeValue);
                break;
            case MidiContributor m:
                m.SetEffectiveBlendMode(setting.BlendModeValue);
                break;
        }
    }
}
