/*
 * Holds audio input settings as properties that raise ReactiveUI change notifications, so bound
 * views see each edit. Four legacy bands (Sub, Low, Mid, High) keep their own range and gain
 * fields. After a preset is loaded, MigrateIfNeeded copies those bands into the Triggers
 * collection, but only when that collection is empty. FindTriggerByIndex then finds a trigger by
 * its Index with a linear scan, and NextTriggerIndex starts just past the four indexes that
 * migration assigns.
 */
using System.Collections.ObjectModel;
using ReactiveUI;

namespace RALBENOR.Audio;

public class AudioConfig : ReactiveObject
{
    /// <summary>
    /// This is also the default for SelectedAudioInputName, so a new config starts with input
    /// disabled.
    /// </summary>
    public static readonly string NoInputName = "Disable audio input";

    private string _selectedAudioInputName = NoInputName;
    /// <summary>
    /// The default ranges meet at shared edges: Sub ends where Low begins, Low where Mid begins,
    /// and Mid where High begins. Nothing here keeps From below To or keeps the bands adjacent
    /// after edits.
    /// </summary>
    private int _subFrom = 30;
    private int _subTo = 100;
    private int _lowFrom = 100;
    private int _lowTo = 800;
    private int _midFrom = 800;
    private int _midTo = 8000;
    private int _hiFrom = 8000;
    private int _hiTo = 20000;
    /// <summary>
    /// Every gain defaults to 50. In this class only GainSub, GainLow, GainMid and GainHi feed
    /// migration; Gain and the Inv values are only stored and notified.
    /// </summary>
    private int _gain = 50;
    private int _gainSub = 50;
    private int _gainLow = 50;
    private int _gainMid = 50;
    private int _gainHi = 50;
    private int _gainInv = 50;
    private int _gainSubInv = 50;
    private int _gainLowInv = 50;
    private int _gainMidInv = 50;
    private int _gainHiInv = 50;
    private bool _isLogarithmic = true;
    private bool _isAutoBeatEnabled;
    private bool _isAudioClockEnabled;
    /// <summary>
    /// Starting empty is what lets MigrateIfNeeded run on a new config or a preset without
    /// triggers.
    /// </summary>
    private ObservableCollection<AudioTrigger> _triggers = new ObservableCollection<AudioTrigger>();
    /// <summary>
    /// Starts at 4 to match the indexes 0 to 3 that migration gives the legacy bands.
    /// </summary>
    private int _nextTriggerIndex = 4;

    public string SelectedAudioInputName { get => _selectedAudioInputName; set => this.RaiseAndSetIfChanged(ref _selectedAudioInputName, value); }
    public int SubFrom { get => _subFrom; set => this.RaiseAndSetIfChanged(ref _subFrom, value); }
    public int SubTo { get => _subTo; set => this.RaiseAndSetIfChanged(ref _subTo, value); }
    public int LowFrom { get => _lowFrom; set => this.RaiseAndSetIfChanged(ref _lowFrom, value); }
    public int LowTo { get => _lowTo; set => this.RaiseAndSetIfChanged(ref _lowTo, value); }
    public int MidFrom { get => _midFrom; set => this.RaiseAndSetIfChanged(ref _midFrom, value); }
    public int MidTo { get => _midTo; set => this.RaiseAndSetIfChanged(ref _midTo, value); }
    public int HiFrom { get => _hiFrom; set => this.RaiseAndSetIfChanged(ref _hiFrom, value); }
    public int HiTo { get => _hiTo; set => this.RaiseAndSetIfChanged(ref _hiTo, value); }
    public int Gain { get => _gain; set => this.RaiseAndSetIfChanged(ref _gain, value); }
    public int GainSub { get => _gainSub; set => this.RaiseAndSetIfChanged(ref _gainSub, value); }
    public int GainLow { get => _gainLow; set => this.RaiseAndSetIfChanged(ref _gainLow, value); }
    public int GainMid { get => _gainMid; set => this.RaiseAndSetIfChanged(ref _gainMid, value); }
    public int GainHi { get => _gainHi; set => this.RaiseAndSetIfChanged(ref _gainHi, value); }
    public int GainInv { get => _gainInv; set => this.RaiseAndSetIfChanged(ref _gainInv, value); }
    public int GainSubInv { get => _gainSubInv; set => this.RaiseAndSetIfChanged(ref _gainSubInv, value); }
    public int GainLowInv { get => _gainLowInv; set => this.RaiseAndSetIfChanged(ref _gainLowInv, value); }
    public int GainMidInv { get => _gainMidInv; set => this.RaiseAndSetIfChanged(ref _gainMidInv, value); }
    public int GainHiInv { get => _gainHiInv; set => this.RaiseAndSetIfChanged(ref _gainHiInv, value); }
    public bool IsLogarithmic { get => _isLogarithmic; set => this.RaiseAndSetIfChanged(ref _isLogarithmic, value); }
    public bool IsAutoBeatEnabled { get => _isAutoBeatEnabled; set => this.RaiseAndSetIfChanged(ref _isAutoBeatEnabled, value); }
    public bool IsAudioClockEnabled { get => _isAudioClockEnabled; set => this.RaiseAndSetIfChanged(ref _isAudioClockEnabled, value); }
    
    // New trigger-based architecture
    public ObservableCollection<AudioTrigger> Triggers { get => _triggers; set => this.RaiseAndSetIfChanged(ref _triggers, value); }
    
    public int NextTriggerIndex { get => _nextTriggerIndex; set => this.RaiseAndSetIfChanged(ref _nextTriggerIndex, value); } // IDs 0,1,2,3 reserved for legacy (Sub/Low/Mid/Hi)
    
    /// <summary>
    /// Call this after loading a preset to migrate legacy Low/Mid/Sub/Hi values into triggers
    /// </summary>
    public void MigrateIfNeeded()
    {
        // Any non-empty collection skips migration, even one without the legacy bands, so repeated
        // calls change nothing.
        if (Triggers.Count > 0)
            return; // Already migrated
        
        // Migrate legacy values to trigger format
        Triggers = new ObservableCollection<AudioTrigger>
        {
            new AudioTrigger { Index = 0, Name = "Sub", FreqFrom = SubFrom, FreqTo = SubTo, Gain = GainSub, HexColor = "#E74C3C" },
            new AudioTrigger { Index = 1, Name = "Low", FreqFrom = LowFrom, FreqTo = LowTo, Gain = GainLow, HexColor = "#E67E22" },
            new AudioTrigger { Index = 2, Name = "Mid", FreqFrom = MidFrom, FreqTo = MidTo, Gain = GainMid, HexColor = "#2ECC71" },
            new AudioTrigger { Index = 3, Name = "High", FreqFrom = HiFrom, FreqTo = HiTo, Gain = GainHi, HexColor = "#3498DB" }
        };
        // This is forced even if a loaded preset held another value. For example, a preset with no
        // triggers and NextTriggerIndex 9 ends with 4.
        NextTriggerIndex = 4;
    }
    
    /// <summary>
    /// Returns the first trigger whose Index matches. It returns null when none matches or Triggers
    /// is empty, and later duplicates are never returned.
    /// </summary>
    public AudioTrigger? FindTriggerByIndex(int triggerIndex)
    {
        // Triggers is read on each call, so a collection swapped in through the setter is searched
        // right away.
        foreach (var trigger in Triggers)
        {
            if (trigger.Index == triggerIndex)
                return trigger;
        }
        return null;
    }
}
