using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Midi;
using RALBENOR.Utils;

namespace RALBENOR.Midi;

/// <summary>
/// An event producer utility which produces single-click, double-click, and click-and-hold events based on attached midi events, utilizing a provided <see cref="PressToEventConverter"/>.
/// </summary>
public sealed class MidiEventValueToClickConverter : IMidiEventValueToClickConverter, IDisposable
{
    private readonly IPressToEventConverter pressToEventConverter;
    private bool isDisposed;

    /// <summary>
    /// Occurs when there is a single click pressed event.
    /// </summary>
    public event EventHandler SingleClick;

    /// <summary>
    /// Occurs when there is a double click pressed event.
    /// </summary>
    public event EventHandler DoubleClick;

    /// <summary>
    /// Occurs when there is a single click and hold event.
    /// </summary>
    public event EventHandler ClickAndHold;

    /// <summary>
    /// Initializes a new instance of the <see cref="MidiEventValueToClickConverter"/> class.
    /// </summary>
    public MidiEventValueToClickConverter()
        : this(new PressToEventConverter())
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MidiEventValueToClickConverter"/> class with a custom press to event converter.
    /// </summary>
    /// <param name="pressToEventConverter">The utility used for translating press events to various click actions.</param>
    public MidiEventValueToClickConverter(IPressToEventConverter pressToEventConverter)
    {
        // The wrapper has no press logic of its own, so without a converter it could not raise any
        // events.
        Guard.IsNotNull(pressToEventConverter, nameof(pressToEventConverter));
        this.pressToEventConverter = pressToEventConverter;

        // Events from the inner converter are raised again with this instance as sender.
        // Subscribers therefore never see the inner converter.
        pressToEventConverter.SingleClick += OnSingleClick;
        pressToEventConverter.DoubleClick += OnDoubleClick;
        pressToEventConverter.ClickAndHold += OnClickAndHold;
    }

    private void OnDoubleClick(object sender, EventArgs e)
    {
        DoubleClick?.Invoke(this, e);
    }

    private void OnSingleClick(object sender, EventArgs e)
    {
        SingleClick?.Invoke(this, e);
    }

    private void OnClickAndHold(object sender, EventArgs e)
    {
        ClickAndHold?.Invoke(this, e);
    }

    /// <summary>
    /// Gets or sets the span of time between successive presses for a 'double-click' event.
    /// </summary>
    /// <value>
    /// A <see cref="TimeSpan"/> object representing how long the interval between presses must be to trigger double-click events.
    /// </value>
    /// <remarks>
    /// This property is wrapped to a <see cref="PressToEventConverter"/> instance.
    /// </remarks>
    public TimeSpan DoubleClickTime { get => pressToEventConverter.DoubleClickTime; set => pressToEventConverter.DoubleClickTime = value; }

    /// <summary>
    /// Gets or sets the time threshold after which the one-click-and-hold press will be triggered.
    /// </summary>
    /// <value>
    /// A <see cref="TimeSpan"/> object representing the time to evaluate a single click and hold midi event as such.
    /// </value>
    /// <remarks>
    /// This property is wrapped to a <see cref="PressToEventConverter"/> instance.
    /// </remarks>
    public TimeSpan ClickAndHoldTime { get => pressToEventConverter.ClickAndHoldTime; set => pressToEventConverter.ClickAndHoldTime = value; }

    /// <summary>
    /// Processes the provided midi value observed to support emitting single-click, double-click, and click-and-hold style events.
    /// </summary>
    /// <param name="midiValue">
    /// The midi value to evaluate.
    /// Values greater than zero are evaluted as a press, and any other value as a release.
    /// </param>
    public void Process(byte midiValue)
    {
        // Any nonzero value counts as a press, so 1 and 127 act the same. Only 0 counts as a
        // release, which matches controllers that send value 0 on button up.
        var press = midiValue > 0;
        pressToEventConverter.Process(press);
    }

    private void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            if (disposing)
            {
                // Unhooking here lets the inner converter, which may live longer when it is
                // injected, stop holding this instance. The inner converter itself is not
                // disposed.
                pressToEventConverter.SingleClick -= OnSingleClick;
                pressToEventConverter.DoubleClick -= OnDoubleClick;
                pressToEventConverter.ClickAndHold -= OnClickAndHold;
            }
            // The flag is set even when disposing is false, so a later Dispose call does nothing.
            // Process still works after disposal, but no events are forwarded any more.
            isDisposed = true;
        }
    }

    /// <summary>
    /// Disposes the utility and all resources associated with the <see cref="MidiEventValueToClickConverter"/>.
    /// </summary>
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
