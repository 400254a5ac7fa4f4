/*
 * Tracks the OS MIDI input list, groups its port names into physical devices, and posts a
 * notification offering to connect or switch to a device that appears. The constructor seeds the
 * device map from the inputs already present, so only later arrivals raise offers. Each list
 * change is handled after a yield: names that have vanished are pruned before new ones are
 * recorded. Choosing the offer's action selects the best-matching port, and the outcome reaches
 * the notification through its attachment once the MIDI service reports the selection. Dispose
 * detaches the list handler and disposes the selection subscriptions.
 */
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using RALBENOR.Data.Services;

namespace RALBENOR.Services;

/// <summary>
///     Watches the OS MIDI input list and raises automatic-switch offers when a MIDI device appears.
/// </summary>
public sealed class MidiPlugInToasts : IDisposable
{
    private const string FailedIconKind = "fa-solid fa-triangle-exclamation";
    private static readonly TimeSpan ProgressLifetime = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Anchored to the whole trimmed name, so it matches forms like MIDIIN1 (name) or MIDIOUT2
    /// (name) in any case and captures the inner text as the name group.
    /// </summary>
    private static readonly Regex Prefix = new(@"^MIDI(IN|OUT)\d+\s*\((?<name>.+)\)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly RALBENOR.Midi.IMidiService midi;
    private readonly INotificationService notifications;
    private readonly Action openMidiSettings;
    /// <summary>
    /// Keys are device keys compared case-insensitively; each set holds the exact port names seen
    /// for that device. A key that is present means the device is already known.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> physicalInputs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One subscription is added each time the user accepts an offer; they are only disposed in
    /// Dispose.
    /// </summary>
    private readonly List<IDisposable> inputSelectionSubscriptions = [];

    public MidiPlugInToasts(RALBENOR.Midi.IMidiService midi, INotificationService notifications, Action openMidiSettings)
    {
        this.midi = midi;
        this.notifications = notifications;
        this.openMidiSettings = openMidiSettings;

        // Devices already plugged in at construction are recorded as known, so they never trigger
        // an offer.
        foreach (var input in RealInputs())
        {
            RememberUndecorated(input.Name);
        }

        this.midi.Inputs.CollectionChanged += OnInputsChanged;
    }

    /// <summary>
    ///     Groups differently decorated port names of one physical device by the first word of the
    ///     undecorated name, for example <c>MIDIIN1 (name)</c> and <c>name</c>.
    /// </summary>
    public static string DeviceKey(string portName) => DeviceKeyFromName(DeviceName(portName));

    /// <summary>Strips the platform's physical port prefix and direction marker from a bridge port name.</summary>
    public static string DeviceName(string portName)
    {
        var trimmed = portName.Trim();
        var match = Prefix.Match(trimmed);
        // For example, " MIDIIN1 (Pad Pro) " is trimmed, matches, and yields "Pad Pro"; a name
        // that does not match comes back trimmed but otherwise unchanged.
        return match.Success ? match.Groups["name"].Value.Trim() : trimmed;
    }

    private static string DeviceKeyFromName(string undecoratedName)
    {
        var space = undecoratedName.IndexOf(' ');
        // The key is the first word, so "Pad Pro" gives "Pad"; a name without a space is its own
        // key.
        return space < 0 ? undecoratedName : undecoratedName[..space];
    }

    /// <summary>
    /// The service's NO_INPUT placeholder is excluded, so it is never grouped or offered.
    /// </summary>
    private IEnumerable<RALBENOR.Midi.MidiPortItem> RealInputs() =>
        midi.Inputs.Where(static input => input != RALBENOR.Midi.MidiServiceBase.NO_INPUT);

    /// <summary>Remembers a port and reports whether its physical device was new.</summary>
    private bool RememberUndecorated(string name)
    {
        var key = DeviceKey(name);
        // isNew is true only when the device key was unknown; the name is added to the set either
        // way.
        var isNew = !physicalInputs.TryGetValue(key, out var names);
        if (names is null)
        {
            physicalInputs[key] = names = new HashSet<string>(StringComparer.Ordinal);
        }

        names.Add(name);
        return isNew;
    }

    private async void OnInputsChanged(object? sender, NotifyCollectionChangedEventArgs _)
    {
        // IMidiService.RefreshPorts removes then re-adds every entry on each hot-plug, within one UI
        // job; the list is read once that job is done, so only the additions it leaves matter.
        await Task.Yield();
        // The snapshot is taken after the yield, so it reflects the list once the
        // remove-and-re-add pass has finished.
        var current = RealInputs().Select(static input => input.Name).ToHashSet(StringComparer.Ordinal);
        // Iterates over a copy because emptied devices are removed from the dictionary inside the
        // loop.
        foreach (var device in physicalInputs.ToList())
        {
            var (key, names) = device;
            // Names no longer listed are dropped first and empty devices forgotten, so a device
            // unplugged and plugged in again is treated as new again.
            names.IntersectWith(current);
            if (names.Count == 0)
            {
                physicalInputs.Remove(key);
            }
        }

        var arrived = new List<string>();
        foreach (var name in current)
        {
            // Short-circuiting means RememberUndecorated runs only for names not yet recorded, and
            // a name counts as arrived only if its whole device was unknown. For example, if "Pad"
            // and "MIDIIN1 (Pad)" both appear, whichever comes first creates the key and arrives;
            // the other is only added to that bucket.
            var arrivedPort = (!physicalInputs.TryGetValue(DeviceKey(name), out var bucket) ||
                               !bucket.Contains(name)) && RememberUndecorated(name);
            if (arrivedPort)
            {
                arrived.Add(name);
            }
        }

        foreach (var name in arrived)
        {
            // Skip devices that are already the selected input.
            if (DeviceKey(midi.SelectedInput.Name) != DeviceKey(name) || midi.SelectedInput == RALBENOR.Midi.MidiServiceBase.NO_INPUT)
            {
                // The key is passed rather than the port name, so Notify chooses which port of the
                // device to show and select.
                Notify(DeviceKey(name));
            }
        }
    }

    /// <summary>
    /// Among real inputs with this key, a name without the platform prefix is preferred, then the
    /// shortest name. For example, "Pad" wins over "MIDIIN1 (Pad)". Returns null once the device is
    /// gone.
    /// </summary>
    private RALBENOR.Midi.MidiPortItem? PortWithName(string key) =>
        RealInputs()
            .Where(input => string.Equals(DeviceKey(input.Name), key, StringComparison.OrdinalIgnoreCase))
            .OrderBy(static input => Prefix.IsMatch(input.Name) ? 1 : 0)
            .ThenBy(static input => input.Name.Length)
            .FirstOrDefault();

    private void Notify(string key)
    {
        var port = PortWithName(key);
        if (port is null)
        {
            return;
        }

        var name = DeviceName(port.Name);
        var selectedInput = midi.SelectedInput;
        var selectedPlugIn = selectedInput != RALBENOR.Midi.MidiServiceBase.NO_INPUT;
        // A replay buffer of one lets a subscriber that attaches late still receive the last
        // outcome posted.
        var result = new ReplaySubject<AppNotification>(1);
        // Set while this notification's own selection is pending; it keeps that selection out of
        // the action-state stream below.
        var solicited = false;

        notifications.Notify(BuildAvailableNotification(name,
            selectedPlugIn ? DeviceName(selectedInput.Name) : null,
            () =>
            {
                // The port is resolved again at click time because the input list may have changed
                // since the offer was posted.
                var refreshed = PortWithName(key);
                if (refreshed is null)
                {
                    result.OnNext(MidiPlugInFailedNotification(name));
                    return;
                }

                // The subscription is made before SelectedInput is assigned, so it can see a
                // selection event raised during that assignment.
                var connected = InputSelectionResult(refreshed);
                inputSelectionSubscriptions.Add(connected);
                solicited = true;
                midi.SelectedInput = refreshed;
            },
            result,
            PlugInActionStateObservable()));
        return;

        IDisposable InputSelectionResult(RALBENOR.Midi.MidiPortItem requested)
        {
            // Take(1) posts one outcome for the requested port, compared with ==, and then clears
            // solicited.
            return midi.InputSelected.Where(selection => selection.Port == requested)
                .Take(1)
                .Subscribe(selection =>
                {
                    result.OnNext(selection.Succeeded
                        ? MidiPlugInPlugInNotification(name)
                        : MidiPlugInFailedNotification(name));
                    solicited = false;
                });
        }

        IObservable<Unit> PlugInActionStateObservable()
        {
            // Emits for successful selections of this device that were not started by this
            // notification's action, such as a selection made elsewhere.
            return midi.InputSelected.Where(selection => !solicited &&
                                                         selection.Succeeded &&
                                                         string.Equals(DeviceKey(selection.Port.Name),
                                                             key,
                                                             StringComparison.OrdinalIgnoreCase))
                .Select(static _ => Unit.Default);
        }
    }

    /// <summary>
    /// The success notice uses the three-second ProgressLifetime and carries the device name as its
    /// only argument.
    /// </summary>
    internal static AppNotification MidiPlugInPlugInNotification(string deviceName) =>
        new("MidiConnectedTitle",
            "MidiConnectedMessage",
            NotificationLevel.Success,
            ProgressLifetime,
            [deviceName],
            null,
            null,
            null,
            null,
            true,
            null);

    private AppNotification MidiPlugInFailedNotification(string deviceName) =>
        BuildFailedNotification(deviceName, openMidiSettings);

    /// <summary>
    /// The failure notice has no lifetime and one action that invokes the given settings callback.
    /// </summary>
    internal static AppNotification BuildFailedNotification(string deviceName, Action openSettings)
    {
        var titleKey = "MidiConnectFailedTitle";
        var messageCode = "MidiConnectFailedMessage";
        var level = NotificationLevel.Warning;
        object[] args = [deviceName];
        IReadOnlyList<NotificationAction> actions =
        [
            new NotificationAction("MidiConnectFailedAction", openSettings, true, false)
        ];
        return new AppNotification(titleKey,
            messageCode,
            level,
            null,
            args,
            actions,
            null,
            null,
            FailedIconKind,
            true,
            null);
    }

    internal static AppNotification BuildAvailableNotification(string deviceName,
        string? priorDeviceName,
        Action notifyPlugIn,
        IObservable<AppNotification> result,
        IObservable<Unit>? actionState = null)
    {
        var titleKey = "MidiPluggedInTitle";
        // With no prior input selected, the connect wording is used. The argument list always has
        // two entries, the second empty when there is no prior device.
        var messageCode = priorDeviceName is null ? "MidiPluggedInConnect" : "MidiPluggedInSwitch";
        var level = NotificationLevel.Midi;
        object[] args = [deviceName, priorDeviceName ?? string.Empty];
        IReadOnlyList<NotificationAction>? actions =
        [
            new NotificationAction(
                priorDeviceName is null ? "MidiPluggedInConnectAction" : "MidiPluggedInSwitchAction",
                notifyPlugIn,
                true,
                true)
        ];
        var attachment = result;
        var actionStates = actionState;
        return new AppNotification(titleKey,
            messageCode,
            level,
            null,
            args,
            actions,
            null,
            attachment,
            null,
            true,
            actionStates);
    }

    public void Dispose()
    {
        // Detaching the handler first stops new offers before the outstanding selection
        // subscriptions are disposed.
        midi.Inputs.CollectionChanged -= OnInputsChanged;
        foreach (var subscription in inputSelectionSubscriptions)
        {
            subscription.Dispose();
        }

        inputSelectionSubscriptions.Clear();
    }
}
