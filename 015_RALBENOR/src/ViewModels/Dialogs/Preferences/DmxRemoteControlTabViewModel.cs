/*
 * Backs the remote-control preferences tab. It loads the saved DMX settings into four action rows,
 * a universe, an enable flag and a selected network interface, then writes every later change back
 * to settings and saves. While enabled, it also keeps the live side in step: each row with a
 * channel gets an automation mapping and a DMX input subscription that feeds the row's live value,
 * and the selected interface is registered as a listener. Hydration writes happen before the
 * change subscriptions exist, and those subscriptions skip their initial value, so opening the tab
 * persists and maps nothing. Dispose unregisters the interface when enabled and drops every
 * subscription.
 */
using Avalonia.Threading;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Output.DmxInput;
using RALBENOR.Services;
using RALBENOR.Utils;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Net;
using System.Reactive.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;

namespace RALBENOR.ViewModels.Dialogs.Preferences;

/// <summary>
/// Remote Control preferences tab — DMX channel assignments + NIC selection + enable toggle.
/// </summary>
public sealed partial class DmxRemoteControlTabViewModel : ReactiveObject, IDisposable
{
    private readonly IAppSettings _settings;
    private readonly IGlobalAutomationService _automation;
    private readonly IDmxInputService _dmx;
    private readonly ILocalizationViewModel _localization;
    private readonly CompositeDisposable _disposables = [];
    /// <summary>
    /// Holds one live DMX input subscription per row, keyed by TargetName. SubscribeRow disposes
    /// and replaces the entry, so a row never holds two.
    /// </summary>
    private readonly Dictionary<string, IDisposable> _rowSubscriptions = [];

    private Action<Action>? _runOnUi;
    /// <summary>
    /// This is an optional dispatcher for live-value updates. When it is null, updates are posted
    /// to the Avalonia UI thread instead.
    /// </summary>
    internal Action<Action>? RunOnUi { get => _runOnUi; set => _runOnUi = value; }

    public IReadOnlyList<RemoteActionRowViewModel> Rows { get; }

    [Reactive(SetModifier = AccessModifier.Private)]
    private string _enableDmxText = string.Empty;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string _networkInterfaceText = string.Empty;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string _universeText = string.Empty;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string _helpText = string.Empty;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string _selectPlaceholderText = string.Empty;

    /// <summary>
    /// Captured once from nicProvider at construction and not refreshed afterwards.
    /// </summary>
    public IReadOnlyList<NicOption> AvailableNics { get; }

    /// <summary>
    /// Null means no interface. On load it is set only when the saved address exactly matches an
    /// entry in AvailableNics.
    /// </summary>
    [Reactive]
    private NicOption? _selectedNic;

    [Reactive]
    private bool _isEnabled;

    /// <summary>
    /// Used both to build automation mappings and to choose which universe each row subscribes to.
    /// </summary>
    [Reactive]
    private ushort _universe;

    public DmxRemoteControlTabViewModel(
        IAppSettings settings,
        IGlobalAutomationService automation,
        IDmxInputService dmx,
        Func<IReadOnlyList<NicOption>> nicProvider,
        ILocalizationViewModel localization)
    {
        _settings = settings;
        _automation = automation;
        _dmx = dmx;
        _localization = localization;

        AvailableNics = nicProvider();

        // Order matters here. Hydration and RefreshAllText address rows by index 0 to 3, while
        // persistence and subscriptions match on TargetName. Labels start empty and RefreshAllText
        // fills them.
        Rows =
        [
            new RemoteActionRowViewModel(string.Empty /* resolved below */, "ProgramSelect", RemoteActionKind.Knob),
            new RemoteActionRowViewModel(string.Empty, "BankSelect", RemoteActionKind.Knob),
            new RemoteActionRowViewModel(string.Empty, "MasterLevel", RemoteActionKind.Knob),
            new RemoteActionRowViewModel(string.Empty, "MasterSpeed", RemoteActionKind.Knob),
        ];

        RefreshAllText();
        // Reruns all text only when Strings changes. The matching unsubscribe is registered in
        // _disposables, so Dispose detaches it.
        PropertyChangedEventHandler localizationChanged = (_, e) =>
        {
            if (e.PropertyName == nameof(ILocalizationViewModel.Strings))
                RefreshAllText();
        };

        _localization.PropertyChanged += localizationChanged;
        _disposables.Add(Disposable.Create(() => _localization.PropertyChanged -= localizationChanged));

        // Hydrate Preferences → VM
        var pref = settings.Preferences.RemoteControl;
        // Writing the backing fields rather than the properties keeps hydration from raising
        // change notifications.
        _isEnabled = pref.DmxEnabled;
        _universe = pref.DmxUniverse;
        Rows[0].Channel = pref.ProgramSelectChannel;
        Rows[1].Channel = pref.BankSelectChannel;
        Rows[2].Channel = pref.MasterLevelChannel;
        Rows[3].Channel = pref.MasterSpeedChannel;
        var savedAddr = pref.DmxNetworkAddress;
        // A saved address that is not in the list leaves SelectedNic null. The saved mask is not
        // consulted here.
        _selectedNic = savedAddr is null ? null : AvailableNics.FirstOrDefault(n => n.Address == savedAddr);

        ClaudeDebugLog.Write($"[RemoteCtrl] HYDRATE from Preferences: enabled={pref.DmxEnabled} universe={pref.DmxUniverse} " +
            $"program={pref.ProgramSelectChannel?.ToString() ?? "null"} bank={pref.BankSelectChannel?.ToString() ?? "null"} " +
            $"level={pref.MasterLevelChannel?.ToString() ?? "null"} speed={pref.MasterSpeedChannel?.ToString() ?? "null"} " +
            $"nicAddr={pref.DmxNetworkAddress ?? "null"} nicMask={pref.DmxNetworkMask ?? "null"} " +
            $"availableNics={AvailableNics.Count} resolvedNic={(SelectedNic is null ? "NONE (address not in NIC list)" : SelectedNic.Address)}");

        // Wire reactive subscriptions
        foreach (var row in Rows)
        {
            // Skip(1) drops the value WhenAnyValue emits on subscribe, so only later edits persist
            // and remap. Example: a row loaded with channel 5 is not re-saved, but changing it to
            // 7 saves 7 and then maps it if enabled.
            _disposables.Add(row.WhenAnyValue(r => r.Channel).Skip(1).Subscribe(_ =>
            {
                PersistRowChannel(row);
                OnRowChannelChanged(row);
            }));
        }
        // Hydration skips the change handlers, so each row subscribes to its saved channel here.
        foreach (var row in Rows) SubscribeRow(row);
        // A new universe is saved, then every row is remapped or re-subscribed so that mappings
        // and DMX subscriptions use the new universe.
        _disposables.Add(this.WhenAnyValue(vm => vm.Universe).Skip(1).Subscribe(_ =>
        {
            PersistUniverse();
            ApplyMappingsForCurrentState();
        }));
        // Toggling the flag saves it, then the bool overload registers or tears down the interface
        // and the mappings.
        _disposables.Add(this.WhenAnyValue(vm => vm.IsEnabled).Skip(1).Subscribe(e =>
        {
            PersistIsEnabled(e);
            ApplyMappingsForCurrentState(e);
        }));

        // Buffer(2,1) => the OLD NIC first then the NEW NIC.
        _disposables.Add(this.WhenAnyValue(vm => vm.SelectedNic)
            .Buffer(2, 1)
            .Where(addresses => addresses.Count == 2)
            .Subscribe(addresses =>
            {
                // The Where drops the first one-element buffer holding the hydrated value, so this
                // runs only on a real change. Example: null followed by NIC A gives [null, A], and
                // only A is registered.
                var oldNic = addresses[0];
                var newNic = addresses[1];
                PersistNic();
                // Only touch the LIVE listener state while enabled; disabled → Persist only.
                if (!IsEnabled) return;
                if (oldNic is not null) UnregisterListeningInterface(oldNic.Address);
                if (newNic is not null) RegisterListeningInterface(newNic.Address, newNic.Mask);
            }));
    }

    /// <summary>
    /// Called once before hydration and again on each language change. It writes through the
    /// private setters, so bound views update.
    /// </summary>
    private void RefreshAllText()
    {
        EnableDmxText = L("Preferences_RemoteControl_EnableDmx");
        NetworkInterfaceText = L("Preferences_RemoteControl_NetworkInterface");
        UniverseText = L("Preferences_RemoteControl_Universe");
        HelpText = L("Preferences_RemoteControl_HelpText");
        SelectPlaceholderText = L("SelectPlaceholder");

        // Localise the 4 action labels.
        Rows[0].DisplayLabel = L("RemoteControl_Action_ProgramSelect");
        Rows[1].DisplayLabel = L("RemoteControl_Action_BankSelect");
        Rows[2].DisplayLabel = L("RemoteControl_Action_MasterLevel");
        Rows[3].DisplayLabel = L("RemoteControl_Action_MasterSpeed");
    }

    public void Dispose()
    {
        // The listener is live only when enabled with a NIC, which matches what the enable path
        // registered.
        if (IsEnabled && SelectedNic is not null) UnregisterListeningInterface(SelectedNic.Address);
        // Dispose all tracked row subscriptions.
        foreach (var sub in _rowSubscriptions.Values) sub.Dispose();
        _rowSubscriptions.Clear();
        _disposables.Dispose();
    }

    // === Helpers ===

    private void PersistRowChannel(RemoteActionRowViewModel row)
    {
        var s = _settings.Preferences;
        // Chooses the RemoteControl field by TargetName and builds a modified copy with `with`. An
        // unknown name writes the record back unchanged, and Save still runs.
        var rc = row.TargetName switch
        {
            "ProgramSelect" => _settings.Preferences.RemoteControl with { ProgramSelectChannel = row.Channel },
            "BankSelect" => _settings.Preferences.RemoteControl with { BankSelectChannel = row.Channel },
            "MasterLevel" => _settings.Preferences.RemoteControl with { MasterLevelChannel = row.Channel },
            "MasterSpeed" => _settings.Preferences.RemoteControl with { MasterSpeedChannel = row.Channel },
            _ => _settings.Preferences.RemoteControl,
        };
        s.RemoteControl = rc;
        ClaudeDebugLog.Write($"[RemoteCtrl] PERSIST channel target='{row.TargetName}' ch={row.Channel?.ToString() ?? "null"} → Preferences.Save()");
        _settings.Save();
    }

    private void PersistUniverse()
    {
        // Each persist helper replaces the RemoteControl record with a copy and saves immediately,
        // so every single edit is written.
        _settings.Preferences.RemoteControl = _settings.Preferences.RemoteControl with { DmxUniverse = Universe };
        ClaudeDebugLog.Write($"[RemoteCtrl] PERSIST universe={Universe} → Preferences.Save()");
        _settings.Save();
    }

    private void PersistIsEnabled(bool value)
    {
        _settings.Preferences.RemoteControl = _settings.Preferences.RemoteControl with { DmxEnabled = value };
        ClaudeDebugLog.Write($"[RemoteCtrl] PERSIST enabled={value} → Preferences.Save()");
        _settings.Save();
    }

    private void PersistNic()
    {
        _settings.Preferences.RemoteControl = _settings.Preferences.RemoteControl with
        {
            DmxNetworkAddress = SelectedNic?.Address,
            DmxNetworkMask = SelectedNic?.Mask,
        };
        ClaudeDebugLog.Write($"[RemoteCtrl] PERSIST nic addr={SelectedNic?.Address ?? "null"} mask={SelectedNic?.Mask ?? "null"} → Preferences.Save()");
        _settings.Save();
    }

    /// <summary>
    /// Runs after a universe change and does nothing while disabled. Rows with a channel are
    /// remapped, which also re-subscribes them. Rows without one go to SubscribeRow, which drops
    /// any old subscription and zeroes LiveValue.
    /// </summary>
    private void ApplyMappingsForCurrentState()
    {
        if (!IsEnabled) return;
        foreach (var row in Rows)
        {
            if (row.Channel is not null) OnRowChannelChanged(row);
        }
        foreach (var row in Rows)
        {
            if (row.Channel is null) SubscribeRow(row);
        }
    }

    /// <summary>
    /// Enabling registers the NIC first, then maps or subscribes each row. Disabling unregisters
    /// the NIC and removes each row's mapping by name. SubscribeRow then only zeroes LiveValue,
    /// since IsEnabled is already false.
    /// </summary>
    private void ApplyMappingsForCurrentState(bool isEnabled)
    {
        if (isEnabled)
        {
            if (SelectedNic is not null) RegisterListeningInterface(SelectedNic.Address, SelectedNic.Mask);
            foreach (var row in Rows)
            {
                if (row.Channel is ushort)
                    OnRowChannelChanged(row);
                else
                    SubscribeRow(row);
            }
        }
        else
        {
            if (SelectedNic is not null) UnregisterListeningInterface(SelectedNic.Address);
            foreach (var row in Rows)
            {
                _automation.RemoveMappingByName(row.TargetName);
                SubscribeRow(row);
            }
        }
    }

    /// <summary>
    /// With a channel, it builds a mapping from the row's kind, the current Universe and the
    /// channel, then sets it. A cleared channel removes the mapping by name. Either way, the DMX
    /// subscription is then rebuilt to match.
    /// </summary>
    private void OnRowChannelChanged(RemoteActionRowViewModel row)
    {
        ClaudeDebugLog.Write($"[RemoteCtrl] OnRowChannelChanged target='{row.TargetName}' ch={row.Channel} enabled={IsEnabled} universe={Universe}");
        if (!IsEnabled) return;

        if (row.Channel is ushort ch)
        {
            var kind = row.Kind == RemoteActionKind.Button ? AutomatableKind.Fader : AutomatableKind.Knob;
            var mapping = RemoteControlMappingFactory.Build(row.TargetName, kind, Universe, ch);
            ClaudeDebugLog.Write($"[RemoteCtrl] SetMapping kind={mapping.TargetKind} u={mapping.Dmx.Universe} ch={mapping.Dmx.Channel} trigger={mapping.Dmx.TriggerValue}");
            _automation.SetMapping(mapping);
        }
        else
        {
            ClaudeDebugLog.Write($"[RemoteCtrl] RemoveMappingByName '{row.TargetName}'");
            _automation.RemoveMappingByName(row.TargetName);
        }
        SubscribeRow(row);
    }

    private void SubscribeRow(RemoteActionRowViewModel row)
    {
        // Dispose prior subscription for this TargetName.
        if (_rowSubscriptions.TryGetValue(row.TargetName, out var prior))
        {
            prior.Dispose();
            _rowSubscriptions.Remove(row.TargetName);
        }

        // A disabled row or a row without a channel ends with no subscription and LiveValue 0.
        if (!IsEnabled || row.Channel is not ushort ch)
        {
            row.LiveValue = 0;
            return;
        }

        // Each row subscribes only to its own DMX channel and updates its live value.
        _rowSubscriptions[row.TargetName] = _dmx.Subscribe(Universe, ch, (_, value) =>
        {
            Action apply = () => row.LiveValue = value;
            if (RunOnUi is not null) RunOnUi(apply);
            else Dispatcher.UIThread.Post(apply);
        });
    }

    private void RegisterListeningInterface(string address, string mask)
    {
        // An address or mask that does not parse skips registration without reporting anything.
        if (!System.Net.IPAddress.TryParse(address, out var addr)) return;
        if (!System.Net.IPAddress.TryParse(mask, out var m)) return;
        _dmx.AddListeningInterface(addr, m, 6454);
    }

    private void UnregisterListeningInterface(string address)
    {
        // Unregistering needs only the address, so no mask is parsed.
        if (!System.Net.IPAddress.TryParse(address, out var addr)) return;
        _dmx.RemoveListeningInterface(addr);
    }

    private string L(string key) => _localization.FindLocalizedStringOrReturnTheKey(key);
}
