/*
 * Binds one named parameter of an OpenGL scene description to a byte value that the UI, a fader or
 * a background thread can change, and keeps the scene's parameter object in step. Value is the
 * UI-facing property, and each change to it is written straight into the matched
 * OpenGlSceneParameter. Background updates go through BackgroundThreadSafeValue, which writes the
 * engine at once on the calling thread and then copies the value into Value on the main thread. An
 * attached fader drives Value through its OnValue events. Dispose detaches the fader and ends the
 * subscriptions.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Linq;

namespace RALBENOR.Models.LedMapping;

public sealed partial class OpenGlSceneParameterViewModel : ReactiveObject, IOpenGlSceneParameterViewModel, IDisposable
{
    private bool disposed;
    private readonly CompositeDisposable disposables;
    private readonly RALBENOR.Avalonia.Views.Controls.OpenGlSceneDescription openGlSceneDescription;
    private readonly string name;
    private readonly IOpenGlSceneParameterViewModel? self;
    private readonly LocalizedValue<string> name_ = new LocalizedValue<string>(string.Empty, string.Empty);
    private byte value;
    private byte backgroundThreadvalue;
    private readonly byte minValue;
    private readonly byte maxValue;
    private readonly int minDmxAddress;
    private readonly int maxDmxAddress;
    private IFaderViewModel? fader;

    public OpenGlSceneParameterViewModel(
        RALBENOR.Avalonia.Views.Controls.OpenGlSceneDescription sceneDescription,
        string name,
        LedMappingSceneParameterState state,
        ILocalizationViewModel localization,
        IOpenGlSceneParameterViewModel? selfAssistant = null)
    {
        Guard.IsNotNull(sceneDescription);
        Guard.IsNotNullOrEmpty(name);
        Guard.IsNotNull(localization);

        this.openGlSceneDescription = sceneDescription;
        this.name = name;
        // When an assistant is supplied, the fader unsubscription in SetFaderToTrackValue is
        // routed through it instead of this instance.
        this.self = selfAssistant is not null ? selfAssistant : this;

        // GetEngine uses Single, so the constructor throws unless exactly one parameter in the
        // scene has this name.
        var para = GetEngine();
        // The key is the scene followed by the name with no separator, e.g. scene "Fire" and name
        // "Speed" give "FireSpeed".
        var localizationKey = $"{sceneDescription.Scene}{name}";
        var localized = localization.FindLocalizedStringOrReturnTheKey(localizationKey);

        this.Name = new LocalizedValue<string>(name, localized);
        this.Value = para.Value;

        this.minValue = (byte)0;
        this.maxValue = (byte)255;

        this.minDmxAddress = 0;
        this.maxDmxAddress = 512;

        this.disposables = new CompositeDisposable();

        // Runs after Value is seeded from the engine, so a non-null state overrides the engine's
        // current value.
        this.SetState(state);

        // Skip(1) drops the value WhenAnyValue emits on subscribe, so only real background updates
        // reach the engine.
        this.WhenAnyValue(x => x.BackgroundThreadSafeValue).Skip(1).Subscribe(UpdateOpenGlEngine).DisposeWith(this.disposables);
        this.WhenAnyValue(x => x.BackgroundThreadSafeValue).Skip(1).ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).Subscribe(ApplyBackgroundValue).DisposeWith(this.disposables);
        // There is no Skip here, so the initial emission pushes the constructed Value, including
        // any value taken from state, into the engine.
        this.WhenAnyValue(x => x.Value).Subscribe(UpdateOpenGlEngine).DisposeWith(this.disposables);
    }

    private void SetState(LedMappingSceneParameterState state)
    {
        if (state is not null)
        {
            this.ManagedByDmxAddress = state.ManagedByDmxAddress;

            this.Value = state.Value;
        }
    }

    private OpenGlSceneParameter GetEngine()
    {
        return this.openGlSceneDescription.Parameters.Single(x => x.Name == this.name);
    }

    private void UpdateOpenGlEngine(byte value)
    {
        GetEngine().Value = value;
        // Writes the backing field without a change notification, so a UI-driven change does not
        // echo back through the background subscriptions. A later background call with the same
        // value is then ignored: e.g. the UI sets 100, and SetValueFromTheBackgroundThread(100)
        // raises nothing.
        this.backgroundThreadvalue = value;
    }

    public LocalizedValue<string> Name { get => this.name_; init => this.name_ = value; }
    public byte Value { get => this.value; set => this.RaiseAndSetIfChanged(ref this.value, value); }
    public byte BackgroundThreadSafeValue { get => this.backgroundThreadvalue; private set => this.RaiseAndSetIfChanged(ref this.backgroundThreadvalue, value); }

    /// <summary>
    /// The engine is updated on the caller's thread, and Value follows later on
    /// RxApp.MainThreadScheduler.
    /// </summary>
    public void SetValueFromTheBackgroundThread(byte value)
    {
        this.BackgroundThreadSafeValue = value;
    }

    public byte MinValue { get => this.minValue; }
    public byte MaxValue { get => this.maxValue; }

    [Reactive]
    public partial int ManagedByDmxAddress { get; set; }

    public int MinDmxAddress { get => this.minDmxAddress; }
    public int MaxDmxAddress { get => this.maxDmxAddress; }

    public void SetFaderToTrackValue(IFaderViewModel faderViewModel)
    {
        // Detaches any previous fader first, so at most one fader drives Value; passing null only
        // clears it.
        this.self.UnsubscirbeFromFader();

        if (faderViewModel is not null)
        {
            faderViewModel.OnValue += TakeValueFromFader;
        }

        this.fader = faderViewModel;
    }

    public void UnsubscirbeFromFader()
    {
        if (fader is not null)
        {
            fader.OnValue -= TakeValueFromFader;

            fader = null;
        }
    }

    /// <summary>
    /// Fader values flow into Value and from there reach the engine through the Value subscription.
    /// </summary>
    private void TakeValueFromFader(IFaderViewModel @this)
    {
        this.Value = @this.DmxValue;
    }

    private void Dispose(bool disposing)
    {
        // The flag makes a second Dispose call do nothing.
        if (this.disposed == false)
        {
            if (disposing != false)
            {
                this.UnsubscirbeFromFader();

                this.disposables.Dispose();
            }

            this.disposed = true;
        }
    }

    public void Dispose()
    {
        this.Dispose(disposing: true);

        GC.SuppressFinalize(this);
    }

    private void ApplyBackgroundValue(byte value)
    {
        this.Value = value;
    }
}
