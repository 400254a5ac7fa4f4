using System.Collections.Immutable;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using RALBENOR.Platform;
using RALBENOR.Rendering.Stage;
using Avalonia.Automation;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace RALBENOR.ObveZa;

/// <summary>A control that draws a three-dimensional stage with a single moving head, and carries the head that toggles the egg.</summary>
public sealed class Stage3DView : global::Avalonia.Controls.Control, global::Avalonia.Rendering.ICustomHitTest
    {
    /// <summary>The factor by which the drawn area exceeds the layout box in each dimension.</summary>
    public const float Overscan = 2f;

    /// <summary>Defines the <see cref="Egg"/> property.</summary>
    public static readonly global::Avalonia.StyledProperty<ObveZaHost> EggProperty = global::Avalonia.AvaloniaProperty.Register<Stage3DView, ObveZaHost>(
        nameof(Egg));

    /// <summary>Defines the <see cref="IsOnScreen"/> property.</summary>
    public static readonly global::Avalonia.StyledProperty<bool> IsOnScreenProperty = global::Avalonia.AvaloniaProperty.Register<Stage3DView, bool>(
        nameof(IsOnScreen));

    /// <summary>The front-of-house camera, widened by <see cref="Overscan"/>.</summary>
    private static readonly ICamera Camera = new OverscanCamera(FrontOfHouseCamera.Default, Overscan);

    /// <summary>The single moving head the immersive view rigs.</summary>
    private static readonly MovingHeadRig Rig = StageDimensions.DefaultRig;

    /// <summary>The interval at which the idle swing advances: one sixtieth of a second.</summary>
    private static readonly TimeSpan SwingInterval = TimeSpan.FromTicks(166666L);

    private readonly Stage3DHead head = new Stage3DHead();
    private global::Avalonia.Rect headBounds;
    private Stage3DViewStopping host;
    private StageScene scene;
    private global::Avalonia.Controls.TopLevel hostTopLevel;

    /// <summary>Binds the control.</summary>
    public Stage3DView()
        {
        // The drawn area spills past the bounds by the overscan, so clipping would cut the scene
        // to the layout box.
        this.ClipToBounds = false;
        AutomationProperties.SetAutomationId(this.head, "QuickStart.StageHead");
        // The head defers its hit test to the view, so a click counts only where the projected
        // fixture stands, not across its whole box.
        this.head.Hits = this.HeadHits;

        this.VisualChildren.Add(this.head);
        this.LogicalChildren.Add(this.head);
        }

    /// <summary>Gets or sets the egg whose frames this shows and whose toggle the head runs.</summary>
    public ObveZaHost Egg
        {
        get => this.GetValue(EggProperty);
        set => this.SetValue(EggProperty, value);
        }

    /// <summary>Gets or sets whether the page holding this is on screen, so the view may draw.</summary>
    public bool IsOnScreen
        {
        get => this.GetValue(IsOnScreenProperty);
        set => this.SetValue(IsOnScreenProperty, value);
        }

    /// <summary>Gets a value indicating whether the host presents through its own output.</summary>
    public bool IsZeroCopy => this.host?.Host.Output != null;

    /// <summary>Gets a value indicating whether the idle swing is on: motion allowed and no frame driving the head.</summary>
    public bool IsIdleSwinging
        {
        get
            {
            var h = this.host;
            // True only while a host exists, the swing is moving rather than at rest, and no frame
            // from the egg drives the head.
            return h is { Swinging: true, Engine.HasValue: false };
            }
        }

    /// <summary>Gets the number of frames the host has drawn so far.</summary>
    public int FramesRendered => Volatile.Read(in this.host)?.Host.FramesRendered ?? 0;

    /// <summary>Gets the area the scene is drawn in: the bounds grown by <see cref="Overscan"/> about their centre.</summary>
    public global::Avalonia.Rect DrawnArea
        {
        get
            {
            var size = this.Bounds.Size;
            var width = size.Width * Overscan;
            var height = size.Height * Overscan;
            // With a 100 by 50 box and an overscan of 2 this gives (-50, -25, 200, 100), centred
            // on the box.
            return new global::Avalonia.Rect((size.Width - width) / 2, (size.Height - height) / 2, width, height);
            }
        }

    /// <summary>Gets the pixel size of the host's image, and nothing while there is no host.</summary>
    public global::Avalonia.PixelSize ImageSize => this.host?.Host.ImageSize ?? default;

    /// <summary>Gets the state of the head last laid out, and nothing while there is no scene.</summary>
    public MovingHeadState? Head => this.scene?.Fixtures[0].State;

    /// <summary>Gets whether the renderer can draw an immersive stage view: it needs three-dimensional pipeline state and a backend other than the software one.</summary>
    public static bool CanDrawOn(RALBENOR.Rendering.Rhi.IRhi rhi) => rhi.Supports3DPipelineState && rhi.BackendKind != RALBENOR.Rendering.Rhi.GraphicsBackendKind.Software;

    /// <summary>Gets the head's position on screen, or <c>null</c> with no scene.</summary>
    public global::Avalonia.Point? HeadCentre
        {
        get
            {
            var s = this.scene;
            if (s is null)
                {
                return null;
                }

            // The head's world position comes from the translation row of its pose matrix,
            // projected with the current aspect.
            var projected = StageGeometry.Project(Camera, this.Aspect, Flown(s.Fixtures[0]));
            return this.ToLocal(projected);
            }
        }

    /// <inheritdoc/>
    bool global::Avalonia.Rendering.ICustomHitTest.HitTest(global::Avalonia.Point use) => false;

    /// <inheritdoc/>
    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs use)
        {
        base.OnAttachedToVisualTree(use);
        this.hostTopLevel = global::Avalonia.Controls.TopLevel.GetTopLevel(this);
        if (this.hostTopLevel != null)
            {
            this.hostTopLevel.ScalingChanged += this.OnScaling;
            }

        // Attaching may complete the conditions for drawing, so the host is brought up here if
        // they now hold.
        this.Apply();
        }

    /// <inheritdoc/>
    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs use)
        {
        if (this.hostTopLevel != null)
            {
            this.hostTopLevel.ScalingChanged -= this.OnScaling;
            this.hostTopLevel = null;
            }

        // The host is let go before the base detach runs, while the view still knows its root.
        this.Leave();
        base.OnDetachedFromVisualTree(use);
        }

    /// <inheritdoc/>
    protected override void OnPropertyChanged(global::Avalonia.AvaloniaPropertyChangedEventArgs use)
        {
        base.OnPropertyChanged(use);
        if (ReferenceEquals(use.Property, global::Avalonia.Visual.IsVisibleProperty) || ReferenceEquals(use.Property, IsOnScreenProperty) || ReferenceEquals(use.Property, EggProperty))
            {
            if (ReferenceEquals(use.Property, EggProperty))
                {
                // The old host was bound to the previous egg's frames, so it is let go before
                // Apply builds one for the new egg.
                this.Leave();
                this.head.Command = this.Egg?.ToggleCommand;
                }

            this.Apply();
            return;
            }

        if (ReferenceEquals(use.Property, global::Avalonia.Visual.BoundsProperty))
            {
            // A new size changes the aspect and the drawn area, so the head's box must be laid out
            // again before the surface is resized.
            this.Settle();
            this.host?.Host.UpdateSize();
            }
        }

    /// <inheritdoc/>
    protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size _)
        {
        this.head.Measure(global::Avalonia.Size.Infinity);
        // The view asks for no space of its own; it fills what the parent arranges.
        return default;
        }

    /// <inheritdoc/>
    protected override global::Avalonia.Size ArrangeOverride(global::Avalonia.Size finish)
        {
        // The head's box comes from Settle, in local coordinates that may lie outside the bounds
        // because of the overscan.
        this.head.Arrange(this.headBounds);
        return finish;
        }

    /// <inheritdoc/>
    public override void Render(global::Avalonia.Media.DrawingContext context) => this.host?.Host.Draw(context);

    /// <summary>
    /// Reports whether a point in the head's own coordinates stands on the head.
    /// </summary>
    private bool HeadHits(global::Avalonia.Point local) => this.Hit(local + this.head.Bounds.Position);

    /// <summary>Resizes the host's surface when the window's scaling changes.</summary>
    private void OnScaling(object use, EventArgs ignored) => this.host?.Host.UpdateSize();

    /// <summary>Gets the width over height ratio the scene is projected to, and is <c>1</c> with no height.</summary>
    private float Aspect => this.Bounds.Height > 0 ? (float)(this.Bounds.Width / this.Bounds.Height) : 1f;

    /// <summary>Gets the render scaling of the root window, which is the device pixels per device independent pixel.</summary>
    private double Scaling => this.hostTopLevel?.RenderScaling ?? 1;

    /// <summary>Starts the host when the view is visible, on screen, in a window and has an egg, and stops it when it is not.</summary>
    private void Apply()
        {
        // All four must hold; losing any one of them stops the host.
        var want = this.IsVisible && this.IsOnScreen && this.VisualRoot != null && this.Egg != null;
        if (want && this.host == null)
            {
            // The host is set before the await inside, so a second call meanwhile sees it and does
            // not start another.
            _ = this.BringUp();
            }
        else if (!want)
            {
            this.Leave();
            }
        }

    /// <summary>Creates and starts the host, then subscribes to the egg's frames and starts the idle swing.</summary>
    private async System.Threading.Tasks.Task BringUp()
        {
        var services = App.Services;
        var target = new ViewFrameTarget();
        var next = new Stage3DViewStopping(new StageViewHost(services.GetRequiredService<RALBENOR.Rendering.Services.IMultiCanvasRenderService>(), services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger<Stage3DView>(), this, () => this.DrawnArea, () => this.Scaling, target, "Stage3D", null, null), target);
        // Assigned before starting so that Leave, run during the await, can find and stop this
        // host.
        this.host = next;
        var ok = await next.Host.StartAsync().ConfigureAwait(true);
        if (!ok)
            {
            // A host that fails to start stays assigned but never goes live, so Swing and Present
            // ignore it until Leave.
            return;
            }

        var egg = this.Egg;
        var preference = services.GetRequiredService<IMotionPreference>();
        var scheduler = services.GetRequiredService<RALBENOR.Data.Time.IRalbenorSchedulers>().Time;
        // The swing subscription joins the stopping set so that Leave disposes it along with the
        // frame subscription.
        next.Stopping.Add(next.SwingSubscription);
        next.Stopping.Add(egg.Shown.Subscribe(x => this.OnScene(next, preference, scheduler, x)));
        // Live is set only after the subscriptions exist, so no state is presented before the host
        // is fully set up.
        next.Live = true;
        this.Swing(next, preference, scheduler);
        }

    /// <summary>Applies a frame from the egg to the head, and starts or stops the idle swing to suit.</summary>
    private void OnScene(Stage3DViewStopping next, IMotionPreference preference, IScheduler scheduler, StageShown? frame)
        {
        // A null frame clears the engine state, which hands the head back to the idle swing.
        next.Engine = frame is { } x ? HeadOf(x) : null;
        this.Swing(next, preference, scheduler);
        }

    /// <summary>The frame's output as a head state.</summary>
    /// <remarks>A head the egg runs dark keeps its pose and reads nothing, so the cone goes out while the fixture stays put.</remarks>
    private static MovingHeadState HeadOf(StageShown frame)
        {
        var state = frame.Light.ToHeadState();
        return frame.Lit
            ? state
            : state with
                {
                Intensity = 0f,
                };
        }

    /// <summary>Starts the idle swing while no frame drives the head, stops it once one does, and presents the result.</summary>
    private void Swing(Stage3DViewStopping next, IMotionPreference preference, IScheduler scheduler)
        {
        // Callbacks from a host that has since been replaced or let go must not touch the current
        // view.
        if (!next.Live || !ReferenceEquals(this.host, next))
            {
            return;
            }

        var swinging = next.Engine is null;
        if (swinging && next.SwingSubscription.Disposable == null)
            {
            // The swing is subscribed at most once while no frame arrives; a serial disposable
            // holds it.
            next.SwingSubscription.Disposable = IdleSwing(next, preference, scheduler).Subscribe(x => this.OnSwing(next, x));
            }
        else if (!swinging && next.SwingSubscription.Disposable != null)
            {
            // Clearing the idle phase keeps a stale swing pose from showing if frames later stop.
            next.SwingSubscription.Disposable = null;
            next.Idle = null;
            next.Swinging = false;
            }

        this.Present(next);
        }

    /// <summary>The idle swing's phases: a rest pose when motion is reduced, and otherwise the swing on the main thread, starting at its first phase.</summary>
    private static IObservable<MovingHeadState> IdleSwing(Stage3DViewStopping next, IMotionPreference preference, IScheduler scheduler)
        {
        return Observable.Defer(() =>
            {
            // The motion preference is read each time the swing is subscribed, not once when the
            // view starts.
            next.Swinging = !preference.ReduceMotion;
            if (!next.Swinging)
                {
                return Observable.Return(StageIdleSwing.Rest);
                }

            // The first phase is emitted at once, so the head has a pose before the first timer
            // tick.
            return StageIdleSwing.Swing(scheduler, SwingInterval).ObserveOn(RxApp.MainThreadScheduler).StartWith(StageIdleSwing.At(TimeSpan.Zero));
            });
        }

    /// <summary>Applies an idle swing phase and presents it.</summary>
    private void OnSwing(Stage3DViewStopping next, MovingHeadState phase)
        {
        next.Idle = phase;
        this.Present(next);
        }

    /// <summary>Builds the scene for the head's current state, frame before swing, and hands it to the host's frame target when it changed.</summary>
    private void Present(Stage3DViewStopping next)
        {
        if (!next.Live || !ReferenceEquals(this.host, next))
            {
            return;
            }

        // A frame always wins over the swing; with neither there is nothing to draw yet.
        if ((next.Engine ?? next.Idle) is not { } state)
            {
            return;
            }

        var current = this.scene;
        // An unchanged state publishes nothing, which avoids rebuilding and re-presenting an
        // identical scene.
        if (current != null && current.Fixtures[0].State == state)
            {
            return;
            }

        this.scene = new StageScene(ImmutableArray.Create(new StageFixture(Rig, state, Rig.Pose(state), false, false, 0, 0, false)), StageLook.Default);
        // The head's box is laid out before publishing so that hit testing matches the scene the
        // host draws.
        this.Settle();
        next.Target.Publish(this.scene, Camera);
        }

    /// <summary>Lays the head out for the current scene, when there is one and the control has bounds.</summary>
    private void Settle()
        {
        var next = this.scene;
        // With no scene or a zero-sized box the projection has nothing sound to work from.
        if (next is null || this.Bounds.Width <= 0 || this.Bounds.Height <= 0)
            {
            return;
            }

        (var low, var high) = StageGeometry.HeadScreenBounds(next.Fixtures[0], Camera, this.Aspect);
        // Screen y grows downward while projected y grows upward, so the high y gives the top
        // corner and the low y the bottom.
        var bounds = new global::Avalonia.Rect(this.ToLocal(new System.Numerics.Vector2(low.X, high.Y)), this.ToLocal(new System.Numerics.Vector2(high.X, low.Y)));
        if (bounds != this.headBounds)
            {
            this.headBounds = bounds;
            this.InvalidateArrange();
            }
        }

    /// <summary>Reports whether local coordinates stand on the head, for the surface's hit test.</summary>
    private bool Hit(global::Avalonia.Point canvas)
        {
        var next = this.scene;
        if (next is null)
            {
            return false;
            }

        var drawn = this.DrawnArea;
        // Maps a local point into the range -1 to 1 across the drawn area with y flipped, the
        // inverse of ToLocal.
        var point = new System.Numerics.Vector2((float)(2 * (canvas.X - drawn.X) / drawn.Width - 1), (float)(1 - (2 * (canvas.Y - drawn.Y) / drawn.Height)));
        return StageGeometry.HitsHead(next.Fixtures[0], Camera, this.Aspect, point);
        }

    /// <summary>Projects a surface point into local coordinates, where the drawn area is the bounds grown by <see cref="Overscan"/>.</summary>
    private global::Avalonia.Point ToLocal(System.Numerics.Vector2 projected)
        {
        var drawn = this.DrawnArea;
        // A projected (0, 0) lands at the centre of the drawn area, which is also the centre of
        // the bounds.
        return new global::Avalonia.Point(drawn.X + ((projected.X + 1) / 2 * drawn.Width), drawn.Y + ((1 - projected.Y) / 2 * drawn.Height));
        }

    /// <summary>Reads the head's position out of the fixture's pose.</summary>
    private static global::System.Numerics.Vector3 Flown(StageFixture pose) => new (pose.Pose.Head.M41, pose.Pose.Head.M42, pose.Pose.Head.M43);

    /// <summary>Lets go of the host: drops the scene, cancels and disposes its subscriptions, and stops it.</summary>
    private void Leave()
        {
        var host = this.host;
        if (host == null)
            {
            return;
            }

        // Cleared first so that callbacks still in flight fail their host check in Swing and
        // Present.
        this.host = null;

        this.scene = null;

        // The host's work is cancelled before subscriptions are disposed and the host is stopped.
        host.Host.Cancel.Cancel();
        host.Stopping.Dispose();
        host.Host.Stop();
        }

    /// <summary>A running host with its frame target, its subscriptions and the head states that drive it.</summary>
    private sealed class Stage3DViewStopping
        {
        public Stage3DViewStopping(StageViewHost host, ViewFrameTarget target)
            {
            this.Host = host;
            this.Target = target;
            }

        /// <summary>Gets the host that draws the scene.</summary>
        public StageViewHost Host
            {
            get;
            }

        /// <summary>Gets the target scenes are handed to.</summary>
        public ViewFrameTarget Target
            {
            get;
            }

        /// <summary>Gets the subscriptions disposed when the host stops.</summary>
        public CompositeDisposable Stopping
            {
            get;
            } = new CompositeDisposable();

        /// <summary>Gets or sets whether the host has started and is subscribed.</summary>
        public bool Live
            {
            get;
            set;
            }

        /// <summary>Gets or sets the head state from the egg's latest frame, or nothing without one.</summary>
        public MovingHeadState? Engine
            {
            get;
            set;
            }

        /// <summary>Gets or sets the idle swing's latest phase.</summary>
        public MovingHeadState? Idle
            {
            get;
            set;
            }

        /// <summary>Gets or sets whether the idle swing is moving rather than at rest.</summary>
        public bool Swinging
            {
            get;
            set;
            }

        /// <summary>Gets the idle swing's subscription.</summary>
        public SerialDisposable SwingSubscription
            {
            get;
            } = new SerialDisposable();
        }
    }
