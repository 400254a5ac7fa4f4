namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// A show-image transfer: what is being sent (<see cref="Kind"/>), the image,
/// the destination, latest progress, and completion.
/// </summary>
public sealed class DinPixieShowTransfer
{
   #region Fields
   private readonly object _sync = new();
   private DinPixieShowProgress _progress;
   private readonly DinPixieShowTransferKind _kind;
   private readonly DinPixieShowImage _image;
   private readonly string _destination;
   private readonly System.IProgress<DinPixieShowProgress> _progressSink;
   #endregion

   #region Constructor

   /// <summary>Initializes the transfer and its progress sink; Completion starts out cancelled.</summary>
   internal DinPixieShowTransfer(DinPixieShowTransferKind kind, DinPixieShowImage image, string destination)
   {
      _kind = kind;
      _image = image;
      _destination = destination;
      _progressSink = new ProgressReporter(this);
      // A transfer that never gets a runner reads as finished and cancelled, so IsRunning is false
      // and awaiters see cancellation rather than waiting forever.
      Completion = System.Threading.Tasks.Task.FromCanceled<DinPixieShowTransferResult>(
         new System.Threading.CancellationToken(canceled: true));
   }
   #endregion

   #region Properties

   /// <summary>What the transfer sends.</summary>
   public DinPixieShowTransferKind Kind
   {
      get => _kind;
   }
   /// <summary>The show image being transferred.</summary>
   public DinPixieShowImage Image
   {
      get => _image;
   }
   /// <summary>The transfer's destination.</summary>
   public string Destination
   {
      get => _destination;
   }
   /// <summary>Latest progress snapshot (synchronized copy; reads are safe from any thread).</summary>
   public DinPixieShowProgress Progress
   {
      // Locked so a reader always sees one whole snapshot, never a torn mix of two reports written
      // by the runner's thread.
      get { lock (_sync) return _progress; }
   }
   /// <summary>
   /// Raised when new progress is stored; the sender is the transfer.
   /// </summary>
   public event System.EventHandler? ProgressChanged;
   /// <summary>The transfer's completion, set by the runner.</summary>
   public System.Threading.Tasks.Task<DinPixieShowTransferResult> Completion
   {
      get; internal set;
   }
   /// <summary>True while the background attempt is still running.</summary>
   public bool IsRunning
   {
      get => !Completion.IsCompleted;
   }
   #endregion

   #region Methods

   /// <summary>
   /// The progress sink handed to the runner; every report goes through <see cref="Publish"/>.
   /// </summary>
   internal System.IProgress<DinPixieShowProgress> ProgressSink
   {
      get => _progressSink;
   }
   /// <summary>
   /// Stores the snapshot under the transfer's own lock and raises ProgressChanged
   /// best-effort; handler exceptions are swallowed.
   /// </summary>
   private void Publish(DinPixieShowProgress progress)
   {
      // Only the store is locked; the event is raised outside it, so a handler reading Progress,
      // or reporting again, cannot deadlock on the same lock.
      lock (_sync)
         _progress = progress;
      try
      {
         // Handlers run on the reporting thread, not a captured context, since this sink does not
         // post through a synchronization context as Progress<T> does.
         ProgressChanged?.Invoke(this, System.EventArgs.Empty);
      }
      catch (System.Exception)
      {
      }
   }
   #endregion

   /// <summary>Forwards reported progress to the owning transfer.</summary>
   private sealed class ProgressReporter : System.IProgress<DinPixieShowProgress>
   {
      private DinPixieShowTransfer _transfer;

      public ProgressReporter(DinPixieShowTransfer transfer)
      {
         _transfer = transfer;
      }

      public void Report(DinPixieShowProgress value)
      {
         _transfer.Publish(value);
      }
   }
}
