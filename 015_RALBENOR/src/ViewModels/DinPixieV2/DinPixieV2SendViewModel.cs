/*
 * Drives test output for a DinPixie unit from a view model, either with generated patterns or with
 * Art-Net data relayed from a chosen network input. Start, Black and the test panel claim the
 * unit's stream once and keep it claimed until StopOutput releases it. While running, a timer on
 * the clock scheduler calls Emit for the current GenerationState, and WriteFrame splits each
 * driven output's bytes into universes and offers the frame to the unit. Art-Net packets land in
 * ReceiveSlots, which buffers four universes per output starting at StartUniverse. The lock on
 * gate covers the session and frame writes, and the lock on artNetSlots covers that buffer; Emit
 * takes them in that order.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.Network;
using RALBENOR.Output.Network;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Utils.Cache;
using RALBENOR.Utils.DmxPatternsGenerator;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.DinPixieV2;

public sealed partial class DinPixieV2SendViewModel : RalbenorBaseViewModel
{
   /// <summary>
   /// At 100 ns per tick, 227272 ticks is about 22.7 ms between frames.
   /// </summary>
   public static readonly TimeSpan FramePeriod = TimeSpan.FromTicks(227272L);

   private readonly IDinPixieUnit unit;
   private readonly DinPixieConfigSchema schema;
   private readonly IScheduler clock;

   /// <summary>
   /// Holds the running interval subscription; assigning a new one disposes the old, so only one
   /// timer is active.
   /// </summary>
   private readonly SerialDisposable pump = new();

   /// <summary>
   /// Holds the current Art-Net receiver and its cancellation; replacing or clearing it stops the
   /// previous receiver.
   /// </summary>
   private readonly SerialDisposable receiverLink = new();
   private readonly object gate = new();
   /// <summary>
   /// Four 512-byte buffers per output, indexed output * 4 + universe, written by ReceiveSlots and
   /// read by FrameFromArtNet.
   /// </summary>
   private readonly byte[][] artNetSlots;
   private int startUniverse;
   /// <summary>
   /// Replaced as a whole by ApplyDeviceConfig and read with Volatile.Read, so a frame always sees
   /// one consistent array; entries stay null until a config is applied.
   /// </summary>
   private DinPixieStreamGeometry[] geometries;
   private IReadOnlySet<byte> usbFedOutputs = EmptyOutputs;
   /// <summary>
   /// The claimed stream; non-null between the first Start or Black and the next StopOutput.
   /// </summary>
   private IDisposable? owner;
   /// <summary>
   /// The session the timer must match in Emit; null when nothing is being generated.
   /// </summary>
   private GenerationState? state;
   /// <summary>
   /// Set to 1 by the first exception in Emit, so later ones are not logged again.
   /// </summary>
   private int geometryFaultLogged;

   public DinPixieV2SendViewModel(
      DependencyInjection.ViewModelServices services,
      IDinPixieUnit unit,
      DinPixieConfigSchema schema,
      IReadOnlyList<DinPixieV2PortViewModel> ports,
      IScheduler? clock = null) : base(services)
   {
      ArgumentNullException.ThrowIfNull(unit);
      ArgumentNullException.ThrowIfNull(schema);
      ArgumentNullException.ThrowIfNull(ports);

      this.unit = unit;
      this.schema = schema;
      this.clock = clock ?? RxApp.TaskpoolScheduler;

      geometries = new DinPixieStreamGeometry[schema.Outputs];
      artNetSlots = [.. Enumerable.Range(0, schema.Outputs * 4).Select(_ => new byte[512])];

      Networks = [.. Services.OutputServiceLazy.Value.GetArtNetInputDevices().OfType<ArtNetDeviceDescription>()];
      _network = Networks.FirstOrDefault();
      // Keeps the last buffer's universe within 32767; with two outputs there are 8 slots, so the
      // maximum start is 32760 and the last universe is 32767.
      StartUniverseMax = 32767 - (artNetSlots.Length - 1);

      Targets = [.. ports.Select(port => new DinPixieV2SendTarget([port]))];
      _selectedTarget = Targets[0];

      Patterns = LocalizeAllValues<PatternGeneratorPatterns>(true);
      _selectedPattern = Patterns.First(p => p.InitialValue == PatternGeneratorPatterns.ColorFades);

      // Testing needs both a unit in output mode and an available target.
      this.WhenAnyValue(x => x.CanSend, x => x.IsTargetAvailable, (canSend, available) => canSend && available)
         .Subscribe(value => CanTest = value)
         .DisposeWith(Disposables);

      this.WhenAnyValue(x => x.IsTargetAvailable)
         .Where(available => !available && IsSending)
         .Subscribe(_ => StopOutput())
         .DisposeWith(Disposables);

      StartCommand = BuildReactiveCommand(() => StartGenerating(), this.WhenAnyValue(x => x.CanTest));
      StopCommand = BuildReactiveCommand(() => StopOutput(), this.WhenAnyValue(x => x.IsSending));
      BlackCommand = BuildReactiveCommand(() => SendBlack(), this.WhenAnyValue(x => x.CanTest));
      OpenTestCommand = BuildReactiveCommand(() => OpenTest(), this.WhenAnyValue(x => x.CanTest));
      CloseTestCommand = BuildReactiveCommand(() => CloseTest());

      pump.DisposeWith(Disposables);
      receiverLink.DisposeWith(Disposables);

      // Skip(1) ignores the initial value; a change of pattern or source while running restarts
      // the loop with a fresh session and start time.
      this.WhenAnyValue(x => x.SelectedPattern, x => x.IsLiveArtNet)
         .Skip(1)
         .Where(_ => IsRunning)
         .Subscribe(_ => StartLoop())
         .DisposeWith(Disposables);

      // A new target while running keeps the pattern and its timing but changes which outputs are
      // written.
      this.WhenAnyValue(x => x.SelectedTarget)
         .Skip(1)
         .Where(_ => IsRunning)
         .Subscribe(_ => UpdateDriven())
         .DisposeWith(Disposables);

      this.WhenAnyValue(x => x.Network)
         .Skip(1)
         .Where(_ => IsRunning && IsLiveArtNet)
         .Subscribe(_ => LinkToReceiver())
         .DisposeWith(Disposables);

      // Not skipped, so the initial start universe is applied and the mapping text is built once
      // at construction.
      this.WhenAnyValue(x => x.StartUniverse)
         .Subscribe(ApplyStartUniverse)
         .DisposeWith(Disposables);

      this.WhenAnyValue(x => x.LocalizationStrings)
         .Subscribe(_ => UpdateText())
         .DisposeWith(Disposables);

      // Unit changes can arrive on any thread; they are moved to the main thread before touching
      // the bindable properties.
      Observable.FromEventPattern(
            handler => unit.Changed += handler,
            handler => unit.Changed -= handler)
         .ObserveOn(RxApp.MainThreadScheduler)
         .Subscribe(_ => UpdateAvailability())
         .DisposeWith(Disposables);

      UpdateAvailability();
   }

   public IReadOnlyList<DinPixieV2SendTarget> Targets { get; }

   public IReadOnlyList<ArtNetDeviceDescription> Networks { get; }

   public decimal StartUniverseMax { get; }

   public ReadOnlyObservableCollection<LocalizedValue<PatternGeneratorPatterns>> Patterns { get; }

   public ReactiveCommand<Unit, Unit> StartCommand { get; }

   public ReactiveCommand<Unit, Unit> StopCommand { get; }

   public ReactiveCommand<Unit, Unit> BlackCommand { get; }

   public ReactiveCommand<Unit, Unit> OpenTestCommand { get; }

   public ReactiveCommand<Unit, Unit> CloseTestCommand { get; }

   [Reactive]
   private DinPixieV2SendTarget _selectedTarget;

   [Reactive]
   private LocalizedValue<PatternGeneratorPatterns> _selectedPattern;

   [Reactive]
   private bool _isLiveArtNet;

   [Reactive]
   private bool _isSending;

   [Reactive]
   private bool _isRunning;

   [Reactive]
   private bool _canSend;

   [Reactive]
   private string? _artNetStatus;

   [Reactive]
   private ArtNetDeviceDescription? _network;

   [Reactive]
   private decimal _startUniverse;

   [Reactive]
   private string _artNetMappingText = string.Empty;

   [Reactive]
   private bool _isTestOpen;

   [Reactive]
   private bool _isTargetAvailable = true;

   [Reactive]
   private bool _canTest;

   [Reactive]
   private IReadOnlySet<byte> _drivenOutputs = EmptyOutputs;
   private static readonly IReadOnlySet<byte> EmptyOutputs = new HashSet<byte>();

   public void ApplyDeviceConfig(IReadOnlyDictionary<DinPixieConfigKey, uint> values)
   {
      // Each output's geometry is derived from the whole set of config values; the next frame
      // picks up the new array.
      ArgumentNullException.ThrowIfNull(values);

      Volatile.Write(ref geometries, [.. Enumerable.Range(0, schema.Outputs)
         .Select(output => schema.StreamGeometry(values, (byte)output))]);
   }

   public override void Dispose()
   {
      StopOutput();
      base.Dispose();
   }

   internal void ReceiveSlots(ushort universe, ReadOnlySpan<byte> slots)
   {
      // Maps a universe to its buffer; with start 10, universe 13 gives slot 3, which is output 0,
      // universe 3, and universe 9 or anything 4 * Outputs past the start is dropped.
      var index = universe - Volatile.Read(ref startUniverse);
      if (index is < 0 || index >= artNetSlots.Length)
         return;

      lock (artNetSlots)
      {
         var slot = artNetSlots[index];
         // Data longer than 512 bytes is cut to the buffer size.
         var length = Math.Min(slots.Length, slot.Length);
         slots[..length].CopyTo(slot);

         /* Leftover frames from a previous, longer slot must not survive. */
         slot.AsSpan()[length..].Clear();
      }
   }

   private void OpenTest()
   {
      IsTestOpen = true;
      // Starts generating right away, but StartGenerating still does nothing unless CanTest is
      // true.
      StartGenerating();
   }

   private void CloseTest()
   {
      StopOutput();
      IsTestOpen = false;
   }

   private void StartGenerating()
   {
      if (!CanTest)
         return;

      // Claims the stream only if it is not already held, so repeated starts reuse one claim.
      owner ??= unit.ClaimStream();
      IsSending = true;
      StartLoop();
   }

   private void StartLoop()
   {
      // A null pattern marks an Art-Net session; Emit then reads the buffers instead of a
      // generator.
      var session = new GenerationState(SelectedTarget.Outputs, IsLiveArtNet ? null : SelectedPattern.InitialValue, clock.Now);

      // The new session is published before the timer starts, so its first tick passes the check
      // in Emit and ticks of the old session stop writing.
      lock (gate)
         state = session;

      pump.Disposable = Observable.Interval(FramePeriod, clock)
         .Subscribe(_ => Emit(session));

      IsRunning = true;
      DrivenOutputs = session.Driven;

      if (IsLiveArtNet)
         LinkToReceiver();
      else
      {
         receiverLink.Disposable = null;
         ArtNetStatus = null;
      }
   }

   private void UpdateDriven()
   {
      // A null state means generation was stopped, so a full restart is needed instead of a
      // retarget.
      GenerationState? current;
      lock (gate)
         current = state;

      if (current is null)
      {
         StartLoop();
         return;
      }

      var output = SelectedTarget.Outputs;
      // Reusing the old pattern and start time keeps the animation going; the new session starts
      // with no cached generators.
      var session = new GenerationState(output, current.Pattern, current.Start);

      lock (gate)
         state = session;

      pump.Disposable = Observable.Interval(FramePeriod, clock)
         .Subscribe(_ => Emit(session));

      DrivenOutputs = output;
   }

   private void SendBlack()
   {
      if (!CanTest)
         return;

      owner ??= unit.ClaimStream();

      // Stops the timer and receiver but keeps the stream claim, so the black frame stays on the
      // unit.
      StopGenerating();

      var outputs = SelectedTarget.Outputs;
      IsSending = true;
      DrivenOutputs = outputs;

      // A zero-filled buffer sized to each output's geometry is written once, under gate so it
      // cannot interleave with a frame from a pending tick.
      lock (gate)
         WriteFrame(outputs, static (_, geometry) => new byte[geometry.Pixels * geometry.SlotsPerPixel]);
   }

   private void StopOutput()
   {
      StopGenerating();
      // Releasing the claim ends the stream; a later Start or Black claims it again.
      owner?.Dispose();
      owner = null;
      IsSending = false;
      DrivenOutputs = EmptyOutputs;
   }

   private void StopGenerating()
   {
      // Clearing state first makes any tick already scheduled return without writing.
      lock (gate)
         state = null;

      pump.Disposable = null;
      receiverLink.Disposable = null;
      ArtNetStatus = null;
      IsRunning = false;
   }

   private void Emit(GenerationState source)
   {
      try
      {
         lock (gate)
         {
            /* A callback scheduled before the session was torn down must never write. */
            if (!ReferenceEquals(state, source))
               return;

            // Patterns are timed from the session start, so a retarget that keeps Start does not
            // jump the animation.
            var msSinceStart = (long)(clock.Now - source.Start).TotalMilliseconds;
            WriteFrame(
               source.Driven,
               source.Pattern is null
                  ? FrameFromArtNet
                  : (output, geometry) => source.FrameFromPattern(output, geometry, msSinceStart));
         }
      }
      catch (Exception exception)
      {
         // Logs only the first failure to avoid a log entry every frame; the timer keeps running.
         if (Interlocked.Exchange(ref geometryFaultLogged, 1) == 0)
            UiLogger.LogException(exception);
      }
   }

   private void WriteFrame(IReadOnlySet<byte> driven, Func<byte, DinPixieStreamGeometry, byte[]> slots)
   {
      var geometries = Volatile.Read(ref this.geometries);
      var fed = Volatile.Read(ref usbFedOutputs);

      var outputs = new List<DinPixieStreamOutput>();
      // Outputs are written in ascending order whatever order the set holds.
      foreach (var output in driven.Order())
      {
         // Only outputs that the unit reports as USB-fed and that have a geometry slot are sent.
         if (!fed.Contains(output) || output >= geometries.Length)
            continue;

         var geometry = geometries[output];
         // Outputs with no applied config or no universes are skipped.
         if (geometry is null || geometry.Universes <= 0)
            continue;

         var source = slots(output, geometry);
         // Each universe starts at a fixed stride; with 170 pixels per universe and 3 slots per
         // pixel, universe 1 starts at byte 510, and SlotsIn gives how many of its bytes are used.
         var perUniverse = geometry.PixelsPerUniverse * geometry.SlotsPerPixel;

         var universes = new DinPixieStreamUniverse[geometry.Universes];
         for (var i = 0; i < universes.Length; i++)
         {
            universes[i] = new DinPixieStreamUniverse(
               (byte)i,
               source.AsMemory(i * perUniverse, geometry.SlotsIn(i)));
         }

         outputs.Add(new DinPixieStreamOutput(output, universes));
      }

      // No frame is offered when every driven output was skipped.
      if (outputs.Count > 0)
         unit.OfferStreamFrame(new DinPixieStreamFrame(outputs));
   }

   private byte[] FrameFromArtNet(byte output, DinPixieStreamGeometry geometry)
   {
      // The frame covers all pixels; parts not filled from the buffers stay zero.
      var frame = new byte[geometry.Pixels * geometry.SlotsPerPixel];
      var perUniverse = geometry.PixelsPerUniverse * geometry.SlotsPerPixel;

      lock (artNetSlots)
      {
         for (var universe = 0; universe < geometry.Universes; universe++)
         {
            // Only the first SlotsIn bytes of each received universe are placed into the frame.
            artNetSlots[output * 4 + universe]
               .AsSpan(0, geometry.SlotsIn(universe))
               .CopyTo(frame.AsSpan(universe * perUniverse));
         }
      }

      return frame;
   }

   private void ApplyStartUniverse(decimal value)
   {
      // Rounds and clamps the bound value, so 12.6 becomes universe 13 and negatives become 0.
      Volatile.Write(ref startUniverse, (int)Math.Clamp(Math.Round(value), 0m, StartUniverseMax));

      // Buffered data belonged to the old universe numbers, so it is discarded.
      ClearArtNetSlots();
      UpdateText();
   }

   private void ClearArtNetSlots()
   {
      lock (artNetSlots)
      {
         foreach (var slot in artNetSlots)
            Array.Clear(slot);
      }
   }

   private void LinkToReceiver()
   {
      // Stale data from a previous receiver must not be shown by the new one.
      ClearArtNetSlots();

      var lifetime = new CancellationDisposable();
      var link = new CompositeDisposable(lifetime);
      // Assigning the link first disposes any earlier receiver and cancels its startup.
      receiverLink.Disposable = link;

      var network = Network;
      if (network is null)
      {
         ArtNetStatus = Strings("DinPixieV2_SendNoArtNetInput");
         return;
      }

      ArtNetStatus = null;
      // Started without awaiting; errors and status are handled inside StartReceiverAsync.
      _ = StartReceiverAsync(network, link, lifetime.Token);
   }

   private async Task StartReceiverAsync(ArtNetDeviceDescription network, CompositeDisposable link, CancellationToken cancellationToken)
   {
      try
      {
         var receiver = Services.OutputServiceLazy.Value.CreateReceiver(network);
         // Adding the receiver to the link means replacing or clearing receiverLink also disposes
         // it.
         link.Add(receiver);

         receiver.UniverseListener = new ArtNetSlotsListener(this);

         await receiver.StartAsync(cancellationToken);

         // A link disposed during startup has been replaced or stopped, so its status must not
         // overwrite the newer one.
         if (!link.IsDisposed)
            ArtNetStatus = Strings("DinPixieV2_SendArtNetListening", network.NetworkAddress, network.Port);
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception exception)
      {
         // Disposes the failed receiver so it does not linger in receiverLink.
         link.Dispose();
         UiLogger.LogException(exception);
         ArtNetStatus = Strings("DinPixieV2_SendNoArtNetInput");
      }
   }

   private void UpdateAvailability()
   {
      // A null set from the unit counts as no USB-fed outputs, which makes WriteFrame skip
      // everything.
      Volatile.Write(ref usbFedOutputs, unit.UsbFedOutputs ?? EmptyOutputs);

      CanSend = unit.Snapshot.Kind == DinPixieUnitKind.Output;

      // Leaving output mode ends sending and releases the claim.
      if (!CanSend && IsSending)
         StopOutput();
   }

   private void UpdateText()
   {
      foreach (var target in Targets)
      {
         // Titles are one-based, so output 0 is shown as 1.
         var output = target.Ports[0].Output + 1;
         target.Title = Strings("DinPixieV2_OutputTitle", output);
      }

      var start = Volatile.Read(ref startUniverse);
      const int span = 4;

      // Shows the universe ranges of the first two outputs; with start 10 the arguments are 10,
      // 13, 14 and 17.
      ArtNetMappingText = Strings("DinPixieV2_SendArtNetMapping", start, start + span - 1, start + span, start + 2 * span - 1);
   }

   /// <summary>
   /// Falls back to the key itself when no strings are loaded or the value is empty.
   /// </summary>
   private string Strings(string key) => LocalizationStrings?.GetValueOrDefault(key) is { Length: > 0 } value ? value : key;

   private string Strings(string key, params object[] arguments) => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings(key), arguments);

   private sealed class ArtNetSlotsListener(DinPixieV2SendViewModel owner) : IUniverseListener
   {
      private readonly UniverseCache cache = new();

      public void AddUniverse(IUniverse universe)
      {
         // Copies the channels out before the universe goes back to the cache for reuse.
         owner.ReceiveSlots(universe.Id, universe.Channels);
         cache.ReturnUniverseToCache(universe);
      }

      public IUniverse GetUniverseFromCache() => cache.GetAvailableUniverse();

      public void ReturnUniverseToCache(IUniverse universe) => cache.ReturnUniverseToCache(universe);
   }

   /// <summary>
   /// One run of generation: which outputs to drive, the pattern or null for Art-Net, and the time
   /// patterns are measured from.
   /// </summary>
   private sealed class GenerationState(IReadOnlySet<byte> driven, PatternGeneratorPatterns? pattern, DateTimeOffset start)
   {
      private readonly Dictionary<byte, (DinPixieStreamGeometry Geometry, PatternGenerator Generator)> generators = [];

      public IReadOnlySet<byte> Driven { get; } = driven;
      public PatternGeneratorPatterns? Pattern { get; } = pattern;
      public DateTimeOffset Start { get; } = start;

      public byte[] FrameFromPattern(byte output, DinPixieStreamGeometry geometry, long msSinceStart)
      {
         // Each output keeps its own generator, rebuilt when its geometry differs from the one it
         // was made for.
         if (!generators.TryGetValue(output, out var source) || source.Geometry != geometry)
         {
            source = (geometry, new PatternGenerator(
               geometry.Pixels * geometry.ColoursPerPixel,
               geometry.ColoursPerPixel,
               Pattern!.Value));

            generators[output] = source;
         }

         var colours = source.Generator.GetNextDmxFrame(msSinceStart);

         if (geometry.BytesPerColour == 1)
            return colours;

         /* A wider colour repeats the generator's 8-bit value in each of its bytes. */
         var frame = new byte[colours.Length * geometry.BytesPerColour];
         // With two bytes per colour, a value of 200 becomes 200, 200, doubling the frame length.
         for (var i = 0; i < colours.Length; i++)
            frame.AsSpan(i * geometry.BytesPerColour, geometry.BytesPerColour).Fill(colours[i]);

         return frame;
      }
   }
}
