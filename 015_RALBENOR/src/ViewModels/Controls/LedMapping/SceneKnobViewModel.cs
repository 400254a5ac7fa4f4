using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Audio;
using RALBENOR.Data.Models;
using RALBENOR.Rendering.Scenes;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Numerics;

namespace RALBENOR.ViewModels.Controls.LedMapping;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;

public sealed partial class SceneKnobViewModel : ReactiveObject, IDisposable
{
    public SceneKnob Knob { get; }
    public LocalizedValue<string> Name { get; init; } = new(string.Empty, string.Empty);

    public IReadOnlyDictionary<string, string> LocalizationStrings =>
        _localization?.Strings ?? new Dictionary<string, string>();

    public static string LocalizationKeyFor(string knobName) => "SceneKnob" + knobName;

    public object? DefaultValue { get; private set; }

    public void OverrideDefaultValue(byte variationByte)
    {
        DefaultValue = ApplyVariationByte(variationByte, DefaultValue);
        this.RaisePropertyChanged(nameof(IsAtDefaultValue));
    }

    /// <summary>
    /// Maps a 0–255 byte onto the type of the existing default, for example 200 gives true for
    /// bool, about 0.784 for float and 200 for int. Null or unlisted types keep the existing
    /// default unchanged.
    /// </summary>
    private static object? ApplyVariationByte(byte variationByte, object? existingDefault) => existingDefault switch
    {
        byte => variationByte,
        bool => variationByte >= 128,
        float => variationByte / 255f,
        double => variationByte / 255d,
        int => (int)variationByte,
        short => (short)variationByte,
        long => (long)variationByte,
        _ => existingDefault
    };
    public ICommand ResetToDefaultCommand { get; }

    public SceneKnobViewModel(SceneKnob knob, ILocalizationViewModel? localization = null,
        ObservableCollection<AudioTrigger>? audioTriggers = null)
    {
        Guard.IsNotNull(knob, nameof(knob));
        Knob = knob;
        _audioTriggers = audioTriggers;

        var fallback = knob.DisplayName ?? knob.Name;
        // The key is "SceneKnob" plus the knob name; without a matching entry the display name,
        // then the raw name, is used.
        var localized = localization is not null && localization.Strings.TryGetValue(LocalizationKeyFor(knob.Name), out var lv) ? lv : fallback;
        Name = new LocalizedValue<string>(knob.Name, localized);
        _localization = localization;
        if (localization is not null)
        {
            localization.WhenAnyValue(o => o.Strings)
                .Skip(1) // initial value already captured above
                .Subscribe(OnLocalizationChangedLocal)
                .DisposeWith(_subscriptions);
        }

        // Sets the backing field so construction raises no PropertyChanged and does not write back
        // to the knob.
        _value = knob.Value; // backing field directly — avoids spurious PropertyChanged at construction

        // DefaultValue must be read before any user edit, since it is compared against _value for
        // IsAtDefaultValue.
        DefaultValue = GetDefaultValue(knob);
        _internalValue = _value;
        var (min, max) = GetRange(knob);
        _rangeMin = min;
        _rangeMax = max;

        // Oscillator starting settings; OscillatorFunc stays 0, so the oscillator starts disabled.
        OscillatorAmount = 128;
        OscillatorShape = 50;
        OscillatorSpeed = 7;

        // Goes through Value so the default is written back to the knob as well.
        ResetToDefaultCommand = ReactiveCommand.Create(() => { Value = DefaultValue; });
    }

    private static (double min, double max) GetRange(SceneKnob knob) => (knob.Min, knob.Max);

    /// <summary>
    /// Reads the property's initial value from a freshly constructed instance of the knob's target
    /// type. Any failure (no parameterless constructor, missing property, throwing getter) falls
    /// back to the knob's current value.
    /// </summary>
    private static object? GetDefaultValue(SceneKnob knob)
    {
        try
        {
            var type = knob.Target.GetType();
            var instance = Activator.CreateInstance(type);
            if (instance is null) return knob.Value;
            try
            {
                return type.GetProperty(knob.Name)?.GetValue(instance) ?? knob.Value;
            }
            finally
            {
                (instance as IDisposable)?.Dispose();
            }
        }
        catch
        {
            return knob.Value;
        }
    }

    /// <summary>Extracts a double from any numeric or vector boxed value.</summary>
    private static bool TryGetDouble(object? value, out double result)
    {
        // Vectors report only their X component, matching ProjectByte, which drives only X.
        switch (value)
        {
            case float f:   result = f;             return true;
            case double d:  result = d;             return true;
            case int i:     result = i;             return true;
            case short s:   result = s;             return true;
            case long l:    result = l;             return true;
            case byte b:    result = b;             return true;
            case bool b:    result = b ? 1d : 0d;   return true;
            case Vector2 v2: result = v2.X;         return true;
            case Vector3 v3: result = v3.X;         return true;
            case Vector4 v4: result = v4.X;         return true;
            default:        result = 0d;            return false;
        }
    }

    // --- Typed value accessors (hoist once per editor, not per frame) ---

    public float FloatValue
    {
        get => _value is float f ? f : 0f;
        set => Value = value;
    }

    public int IntValue
    {
        get => _value is int i ? i : 0;
        set => Value = value;
    }

    public bool BoolValue
    {
        get => _value is bool b && b;
        set => Value = value;
    }

    public Vector2 Vector2Value
    {
        get => _value is Vector2 v2 ? v2 : default;
        set => Value = value;
    }

    public Vector3 Vector3Value
    {
        get => _value is Vector3 v3 ? v3 : default;
        set => Value = value;
    }

    public Vector4 Vector4Value
    {
        get => _value is Vector4 v4 ? v4 : default;
        set => Value = value;
    }

    private static bool AreEqual(object? a, object? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;
        return a.Equals(b);
    }

    // --- Internal value for automation layer stacking ---
    private object? _internalValue;

    private object? _value;

    /// <summary>
    /// Sets the visual control value (slider position) without overwriting the
    /// underlying LED pipeline value.
    /// </summary>
    public void SetUiValueOnly(object? value)
    {
        // Equal values raise nothing.
        if (AreEqual(_value, value)) return;
        _value = value;
        this.RaisePropertyChanged(nameof(Value));
        RaiseTypedValueChanges();
        // When no oscillator or audio automation is active, also sync the display value.
        if (!HasAutomation)
        {
            _internalValue = value;
            this.RaisePropertyChanged(nameof(ComputedValue));
            this.RaisePropertyChanged(nameof(SliderValue));
        }
    }

    // --- Live value via SceneKnob ---

    public object? Value
    {
        get => _value;
        set
        {
            if (AreEqual(_value, value)) return;
            _value = value;
            // A value the knob rejects still updates the view model, so the two can differ
            // afterwards.
            try { Knob.Value = value; }
            catch { /* type mismatch or null — ignore */ }
            this.RaisePropertyChanged(nameof(Value));
            RaiseTypedValueChanges();
            // When no oscillator or audio automation is active, _internalValue and
            // ComputedValue must track Value so the slider stays in sync.
            if (!HasAutomation)
            {
                _internalValue = value;
                this.RaisePropertyChanged(nameof(ComputedValue));
                this.RaisePropertyChanged(nameof(SliderValue));
            }
        }
    }

    /// <summary>The automation value (oscillator, audio, etc.).
    /// When set, compares against the current <see cref="ComputedValue"/> and fires
    /// <see cref="INotifyPropertyChanged.PropertyChanged"/> for slider sync.
    /// </summary>
    public object? ComputedValue
    {
        get => _internalValue;
        set
        {
            if (AreEqual(_internalValue, value)) return;
            _internalValue = value;
            this.RaisePropertyChanged(nameof(ComputedValue));
            this.RaisePropertyChanged(nameof(SliderValue)); // keeps slider in sync
        }
    }

    // --- Normalized 0-255 slider bridge ---

    /// <summary>Current slider position (0–255) derived from <see cref="ComputedValue"/>,
    /// falling back to <see cref="Value"/>.
    /// </summary>
    public double SliderValue
    {
        // A null ComputedValue falls back to Value; a non-numeric value or an empty or inverted
        // range gives 0.
        get
        {
            // Use internal value so the slider reflects any automation activity.
            if (!TryGetDouble(_internalValue ?? _value, out var raw)) return 0;
            var range = _rangeMax - _rangeMin;
            // Example: range 0..10 and raw 4 gives 4 / 10 * 255 = 102. Values outside the range
            // clamp to 0 or 255.
            return range > 0
                ? Math.Round(Math.Clamp((raw - _rangeMin) / range * 255.0, 0.0, 255.0))
                : 0;
        }
        set
        {
            // User slider input is ignored while any automation layer, DMX remote included, is
            // active.
            if (HasAutomation) return; // slider is driven by the layer stack, not user input
            // Rounds and clamps first, so 300.6 becomes 255 and -4 becomes 0.
            var clamped = (byte)Math.Clamp((int)Math.Round(value), 0, 255);
            Value = ProjectByte(clamped);
        }
    }

    /// <summary>Maps a 0–255 byte to the underlying value type using the knob's min/max range.
    /// If PropertyType isn't handled, returns the existing value.
    /// </summary>
    private object? ProjectByte(byte slider01)
    {
        // Example: Min 0, Max 10, slider 51 gives t = 0.2 and raw 2. Byte knobs take the slider
        // byte directly and ignore the range.
        var t = slider01 / 255.0;
        var raw = Knob.Min + t * (Knob.Max - Knob.Min);

        var type = Knob.PropertyType;
        if (type == typeof(byte)) return slider01;
        if (type == typeof(float)) return (float)raw;
        if (type == typeof(double)) return raw;
        if (type == typeof(int)) return (int)Math.Round(raw);
        // Bool is true from the midpoint of the range upward.
        if (type == typeof(bool)) return raw >= 0.5;
        // Vectors change only X and keep the other components from the current Value.
        if (type == typeof(Vector2))
        {
            var v = Value is Vector2 v2 ? v2 : default;
            return new Vector2((float)raw, v.Y);
        }
        if (type == typeof(Vector3))
        {
            var v = Value is Vector3 v3 ? v3 : default;
            return new Vector3((float)raw, v.Y, v.Z);
        }
        if (type == typeof(Vector4))
        {
            var v = Value is Vector4 v4 ? v4 : default;
            return new Vector4((float)raw, v.Y, v.Z, v.W);
        }
        return Value; // unknown type: leave as-is
    }

    /// <summary>
    /// Uses Equals on the boxed values, so an int 1 does not match a float 1.
    /// </summary>
    public bool IsAtDefaultValue => AreEqual(_value, DefaultValue);

    public double MinValue => 0;
    public double MaxValue => 255;

    // --- Oscillator properties ---

    [Reactive] private int _oscillatorSpeed;
    /// <summary>0 = disabled. Enables the oscillator when non-zero.</summary>
    public int OscillatorFunc
    {
        get => _oscillatorFunc;
        set
        {
            // The early return skips raising HasOscillator and HasAutomation when the value is the
            // same.
            if (_oscillatorFunc == value) return;
            this.RaiseAndSetIfChanged(ref _oscillatorFunc, value);
            this.RaisePropertyChanged(nameof(HasOscillator));
            this.RaisePropertyChanged(nameof(HasAutomation));
        }
    }
    private int _oscillatorFunc;
    [Reactive] private int _oscillatorAmount;
    [Reactive] private int _oscillatorPhase;
    [Reactive] private int _oscillatorShape;

    // --- Audio trigger properties ---

    public bool AudioEnabled
    {
        get => _audioEnabled;
        set
        {
            if (_audioEnabled == value) return;
            this.RaiseAndSetIfChanged(ref _audioEnabled, value);
            this.RaisePropertyChanged(nameof(HasAudio));
            this.RaisePropertyChanged(nameof(HasAutomation));
        }
    }
    private bool _audioEnabled;
    [Reactive] private int _audioBandIndex;
    [Reactive] private int _audioLevel;
    [Reactive] private int _audioAttack;
    [Reactive] private int _audioRelease;

    /// <summary>
    /// Shared collection of available audio trigger bands, passed in by the owner.
    /// </summary>
    private readonly ObservableCollection<AudioTrigger>? _audioTriggers;
    public ObservableCollection<AudioTrigger>? AudioTriggers => _audioTriggers;

    // --- DMX remote control properties ---

    /// <summary>When true, this knob is driven by an external DMX console.</summary>
    [Reactive] private bool _dmxRemoteEnabled;
    /// <summary>DMX universe number for the remote channel.</summary>
    [Reactive] private int _dmxRemoteUniverse;
    /// <summary>DMX channel number on the universe.</summary>
    [Reactive] private int _dmxRemoteChannel;

    /// <summary>
    /// Because DmxRemoteEnabled is source-generated, HasDmxRemote and HasAutomation get no
    /// notification of their own when it changes.
    /// </summary>
    public bool HasOscillator => OscillatorFunc != 0;
    public bool HasAudio => AudioEnabled;
    public bool HasDmxRemote => DmxRemoteEnabled;

    /// <summary>True when any automation layer (oscillator, audio, or DMX remote) is active.
    /// Computed, not reactive, because the owning properties (<see cref="OscillatorFunc"/>,
    /// <see cref="AudioEnabled"/>, and <see cref="DmxRemoteEnabled"/>) each raise their own
    /// notification that triggers re-evaluation. When false, the VM's
    /// <see cref="ComputedValue"/> and display <see cref="Value"/> must stay in sync.
    /// </summary>
    public bool HasAutomation => HasOscillator || HasAudio || HasDmxRemote;

    /// <summary>
    /// The knob as it is stored with a canvas's scene: its value and its oscillator, audio and
    /// DMX-remote settings, under the knob's name (the name the restore looks up), stamped with
    /// the format version the restore gives every knob, so a restored knob equals the page's own.
    /// </summary>
    public RALBENOR.Data.Models.State.LedMappingSceneParameterState ToParameterState() => new()
    {
        Name = Knob.Name,
        Value = Value,
        FormatVersion = 1,
        OscillatorFunc = OscillatorFunc,
        OscillatorSpeed = OscillatorSpeed,
        OscillatorAmount = OscillatorAmount,
        OscillatorPhase = OscillatorPhase,
        OscillatorShape = OscillatorShape,
        AudioEnabled = AudioEnabled,
        AudioBandIndex = AudioBandIndex,
        AudioLevel = AudioLevel,
        AudioAttack = AudioAttack,
        AudioRelease = AudioRelease,
        DmxRemoteEnabled = DmxRemoteEnabled,
        DmxRemoteUniverse = DmxRemoteUniverse,
        DmxRemoteChannel = DmxRemoteChannel,
    };

    /// <summary>Fires PropertyChanged for every typed accessor (FloatValue, IntValue, Vector2Value, etc.).
    /// Called from the Value setter and SetUiValueOnly so all bindings update, regardless of type.
    /// </summary>
    private void RaiseTypedValueChanges()
    {
        this.RaisePropertyChanged(nameof(FloatValue));
        this.RaisePropertyChanged(nameof(IntValue));
        this.RaisePropertyChanged(nameof(BoolValue));
        this.RaisePropertyChanged(nameof(Vector2Value));
        this.RaisePropertyChanged(nameof(Vector3Value));
        this.RaisePropertyChanged(nameof(Vector4Value));
        // IsAtDefaultValue is raised here because every path that changes _value goes through this
        // method.
        this.RaisePropertyChanged(nameof(IsAtDefaultValue));
    }

    // --- Localization plumbing ---

    private readonly ILocalizationViewModel? _localization;
    private readonly double _rangeMin;
    private readonly double _rangeMax;

    /// <summary>
    /// Only re-announces the dictionary; Name stays as it was resolved at construction.
    /// </summary>
    private void OnLocalizationChangedLocal(IReadOnlyDictionary<string, string> strings)
    {
        this.RaisePropertyChanged(nameof(LocalizationStrings));
    }

    private readonly CompositeDisposable _subscriptions = [];
    private bool _disposed;

    /// <summary>
    /// Repeated calls do nothing after the first; the subscription to language changes ends here.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _subscriptions.Dispose();
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        // Skips finalization; this class defines no finalizer.
        GC.SuppressFinalize(this);
    }
}
