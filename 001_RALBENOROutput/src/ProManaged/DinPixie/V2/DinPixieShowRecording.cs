using System;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Network;
using RALBENOR.Output.Network;
using RALBENOR.Utils.Cache;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// A completed, named recording: the V2 render result, the show name, and the end gesture.
/// </summary>
public sealed record DinPixieV2RecordResult(DinPixieV2ShowPreparation? Prepared, string Name, DinPixieRecordEnd End);

/// <summary>
/// One running or finished-uncollected recording session: the recorder, its worker
/// cancellation, its resources, and the <see cref="DinPixieV2RecordResult"/> once it completes.
/// </summary>
public sealed class DinPixieShowRecording
{
   #region Fields

   private readonly DinPixieShowRecorder _recorder;
   private readonly TaskCompletionSource<DinPixieV2RecordResult> _completion =
      new(TaskCreationOptions.RunContinuationsAsynchronously);
   private readonly CancellationDisposable _worker = new();
   private readonly CompositeDisposable _resources;
   /// <summary>
   /// 0 until the finishing fold is claimed; one claim per session.
   /// </summary>
   private int _finishing;
   private readonly string _key;
   private readonly DinPixieRecordSettings _settings;
   private readonly DinPixieRecordShow _show;
   private readonly DinPixieRecordSource _source;
   #endregion

   #region Constructor

   /// <summary>Initializes the session and creates its recorder.</summary>
   internal DinPixieShowRecording(
      string key,
      DinPixieRecordSettings settings,
      DinPixieRecordShow show,
      DinPixieRecordSource source)
   {
      _key = key;
      _settings = settings;
      _show = show;
      _source = source;
      _recorder = new DinPixieShowRecorder(settings);
      _resources = new CompositeDisposable(_worker);
   }
   #endregion

   #region Properties

   /// <summary>The session's registry key.</summary>
   public string Key
   {
      get => _key;
   }
   /// <summary>The captured settings snapshot.</summary>
   public DinPixieRecordSettings Settings
   {
      get => _settings;
   }
   /// <summary>The captured show metadata.</summary>
   public DinPixieRecordShow Show
   {
      get => _show;
   }
   /// <summary>The record source, captured at Start.</summary>
   public DinPixieRecordSource Source
   {
      get => _source;
   }
   /// <summary>
   /// The recorder's live progress snapshot.
   /// </summary>
   public DinPixieRecordProgress Progress
   {
      get => _recorder.Progress;
   }
   /// <summary>Raised as the progress changes.</summary>
   public event EventHandler? Changed;
   /// <summary>
   /// Completes with the recording's result once the session finishes
   /// (its <see cref="DinPixieV2RecordResult.Prepared"/> null when concreting threw).
   /// </summary>
   public Task<DinPixieV2RecordResult> Completion
   {
      get => _completion.Task;
   }
   /// <summary>True while the session has not completed.</summary>
   public bool IsRunning
   {
      get => !Completion.IsCompleted;
   }
   #endregion

   #region Methods

   /// <summary>
   /// Ends the recording early at <paramref name="at"/> by stopping the recorder.
   /// </summary>
   public void Stop(DateTimeOffset at) => _recorder.Stop(at);
   /// <summary>The underlying recorder.</summary>
   internal DinPixieShowRecorder Recorder => _recorder;
   /// <summary>The worker's cancellation disposable.</summary>
   internal CancellationDisposable Worker => _worker;
   /// <summary>The session's compound resource bin.</summary>
   internal CompositeDisposable Resources => _resources;
   /// <summary>
   /// Claims the finishing fold for this session: true exactly once; later claims return false.
   /// </summary>
   internal bool TryClaimFinishing() => System.Threading.Interlocked.Exchange(ref _finishing, 1) is 0;
   /// <summary>Publishes the session's result.</summary>
   internal void Complete(DinPixieV2RecordResult result) => _completion.TrySetResult(result);
   /// <summary>Raises <see cref="Changed"/> best-effort.</summary>
   internal void Notify()
   {
      // Handler exceptions are swallowed so a faulty subscriber cannot abort the finishing fold or
      // the recorder's change path that calls this.
      try
      {
         Changed?.Invoke(this, System.EventArgs.Empty);
      }
      catch (System.Exception)
      {
      }
   }
   #endregion
}

/// <summary>
/// The recording registry: owns the running sessions and the finished, uncollected results.
/// </summary>
public sealed partial class DinPixieShowRecordings : IDinPixieShowRecordings, System.IDisposable
{
   #region Static singleton

   private static readonly System.Lazy<DinPixieShowRecordings> _instance = new System.Lazy<DinPixieShowRecordings>(() => new DinPixieShowRecordings(SerilogLogger.Instance, System.TimeProvider.System));
   /// <summary>Singleton instance for global access.</summary>
   public static DinPixieShowRecordings Instance => _instance.Value;
   /// <summary>The singleton, if it exists; null otherwise.</summary>
   public static DinPixieShowRecordings? IfCreated => _instance.IsValueCreated ? _instance.Value : null;
   #endregion

   #region Fields

   private readonly RALBENOR.Data.Logger.IRalbenorLogger _logger;
   private readonly System.TimeProvider _time;
   private readonly object _sync = new();
   private readonly System.Collections.Generic.Dictionary<string, DinPixieShowRecording> _active = new(System.StringComparer.OrdinalIgnoreCase);
   private readonly System.Collections.Generic.Dictionary<string, DinPixieShowRecording> _results = new(System.StringComparer.OrdinalIgnoreCase);
   private bool _disposed;
   /// <summary>
   /// The universe listener: feeds every received universe to the recorder and returns it
   /// to its own universe cache.
   /// </summary>
   private sealed class FrameListener(DinPixieShowRecorder recorder) : IUniverseListener
   {
      private DinPixieShowRecorder _recorder = recorder;
      private readonly RALBENOR.Utils.Cache.UniverseCache _cache = new RALBENOR.Utils.Cache.UniverseCache();
      public void AddUniverse(RALBENOR.Data.Models.Network.IUniverse universe)
      {
         // Called on the receiver's thread for every universe, so the recorder sees frames in
         // arrival order with their receive timestamps.
         _recorder.Add(universe.Id, universe.Channels, universe.ReceivedAtUtc);
         // The universe is returned to this listener's own cache once its channels are handed to
         // the recorder, so the recorder must not keep the universe itself.
         _cache.ReturnUniverseToCache(universe);
      }
      public RALBENOR.Data.Models.Network.IUniverse GetUniverseFromCache() => _cache.GetAvailableUniverse();
      public void ReturnUniverseToCache(RALBENOR.Data.Models.Network.IUniverse universe) => _cache.ReturnUniverseToCache(universe);
   }
   #endregion

   #region Constructor

   /// <summary>Initializes the registry with its collaborators.</summary>
   public DinPixieShowRecordings(RALBENOR.Data.Logger.IRalbenorLogger logger, System.TimeProvider time)
   {
      _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
      _time = time ?? throw new System.ArgumentNullException(nameof(time));
   }
   #endregion

   #region Properties

   /// <summary>Raised when a session is added or completes.</summary>
   public event EventHandler<string>? Changed;
   /// <summary>The running session at <paramref name="key"/>, if any.</summary>
   public DinPixieShowRecording? Current(string key)
   {
      lock (_sync)
         return _active.GetValueOrDefault(key);
   }
   /// <summary>Collects the finished session at <paramref name="key"/>, removing it.</summary>
   public DinPixieShowRecording? TakeFinished(string key)
   {
      lock (_sync)
         return _results.Remove(key, out var session) ? session : (DinPixieShowRecording?)null;
   }
   #endregion

   #region Methods

   /// <summary>
   /// Starts a session: registers it, hooks the recorder's changes and starts its worker.
   /// Throws on empty key, null arguments, an already-running key, or a disposed registry.
   /// The result is observable via <see cref="DinPixieShowRecording.Completion"/>.
   /// </summary>
   public DinPixieShowRecording Start(
      string key,
      DinPixieRecordSettings settings,
      DinPixieRecordShow show,
      DinPixieRecordSource source,
      System.Func<RALBENOR.Output.Network.IUniverseReceiver> openReceiver)
   {
      System.ArgumentException.ThrowIfNullOrEmpty(key);
      System.ArgumentNullException.ThrowIfNull(settings);
      System.ArgumentNullException.ThrowIfNull(show);
      System.ArgumentNullException.ThrowIfNull(source);
      System.ArgumentNullException.ThrowIfNull(openReceiver);
      var session = new DinPixieShowRecording(key, settings, show, source);
      lock (_sync)
      {
         // Checked under the lock so a Start racing with Dispose either registers before teardown
         // snapshots the running sessions or throws; it never adds a session that Dispose would
         // miss.
         System.ObjectDisposedException.ThrowIf(_disposed, this);
         if (_active.ContainsKey(key))
            throw new System.InvalidOperationException($"A recording is already running at {key}.");
         _active[key] = session;
         // The dictionaries compare keys case-insensitively, so "A" and "a" are the same slot:
         // starting at either drops the other's uncollected result.
         _results.Remove(key); // Start over at a key clears any uncollected older result
      }
      // Subscribed after the session is registered, so a finish reported by the recorder always
      // finds its key in the active map to remove.
      session.Recorder.Changed += (_, _2) => CompleteIfFinished(session);
      Notify(key);
      // Fire-and-forget: the task is discarded, so callers observe the outcome only through the
      // session's Completion and the Changed events.
      _ = RunAsync(session, openReceiver);
      return session;
   }
   /// <summary>
   /// Handles the recorder's changes: once it has finished, claims the finishing fold,
   /// releases the session's resources, concretes the result and moves the session to the
   /// finished results; otherwise only notifies the session.
   /// </summary>
   private void CompleteIfFinished(DinPixieShowRecording session)
   {
      DinPixieRecordProgress progress = session.Progress;
      // Every change before the finish, and every change after the claim is taken, only notifies
      // the session; the exchange guarantees the fold below runs once even if Stopped is reported
      // twice or on two threads.
      if(progress.State is not DinPixieRecordState.Stopped || !session.TryClaimFinishing())
      {
         session.Notify();
         return;
      }
      // Resources are released before concreting, so the receiver and worker are already torn down
      // while Finish builds the result.
      session.Resources.Dispose();
      DinPixieV2RecordResult result;
      try
      {
         DinPixieRecordShow show = session.Show;
         result = new(
            session.Recorder.Finish(show.Name, show.LoopDelay, show.LoopCount),
            show.Name,
            progress.End);
      }
      catch(System.Exception ex)
      {
         _logger.LogException(ex);
         result = new(null, session.Show.Name, progress.End);
      }
      lock (_sync)
      {
         // Removed only if the slot still holds this very session; a newer session started at the
         // same key after this one left the map must stay registered.
         if (_active.TryGetValue(session.Key, out var current) && ReferenceEquals(current, session))
            _active.Remove(session.Key);
         if(!_disposed)
            _results[session.Key] = session; // a registry disposed meanwhile keeps no result
      }
      // Completed outside the lock; continuations run asynchronously, so awaiters cannot re-enter
      // the registry while it is held.
      session.Complete(result);
      session.Notify();
      Notify(session.Key);
   }
   /// <summary>Raises the registry's Changed event best-effort.</summary>
   private void Notify(string key)
   {
      System.EventHandler<string>? handler = Changed;
      if(handler is null)
         return;
      // Each subscriber is invoked on its own, so one throwing handler is logged and the rest
      // still run, unlike a plain multicast invoke that stops at the first exception.
      System.Delegate[] clients = handler.GetInvocationList();
      for(int index = 0; index < clients.Length; index++)
      {
         System.Delegate client = clients[index];
         try
         {
            ((System.EventHandler<string>)client)(this, key);
         }
         catch(System.Exception ex)
         {
            _logger.LogException(ex);
         }
      }
   }
   /// <summary>
   /// Tears the registry down: drops the uncollected results, stops every running session
   /// and disposes its resources.
   /// </summary>
   public void Dispose()
   {
      // Sessions are copied out under the lock and stopped outside it, because stopping can raise
      // the recorder's Changed and re-enter CompleteIfFinished, which takes the same lock.
      DinPixieShowRecording[] running;
      lock (_sync)
      {
         if (_disposed)
            return;
         // Set before the snapshot, so sessions finishing after this point leave no result behind
         // and no new Start can register.
         _disposed = true;
         running = System.Linq.Enumerable.ToArray<DinPixieShowRecording>(_active.Values);
         _results.Clear();
      }
      foreach(DinPixieShowRecording session in running)
      {
         // Stopping lets each recorder reach Stopped; the finishing fold then completes the
         // session's Completion but, seeing the registry disposed, does not store its result.
         session.Stop(_time.GetUtcNow());
         // Disposed here as well, since a session whose finishing was already claimed or never
         // reached still holds its worker and receiver.
         session.Resources.Dispose();
      }
   }
   #endregion
}
