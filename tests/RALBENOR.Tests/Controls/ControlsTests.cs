/*
 * Headless Avalonia tests of the program's custom controls, plus one plain unit test of a fader
 * view model's MIDI handling. Most tests build a control and pass it to Show. Show lays the
 * control out in a window and renders a frame. The test then drives the control with simulated
 * mouse or keyboard input, at points CentreOf works out in window coordinates. The asserts check
 * the control's properties, or the parameters the recording Cmd command was run with.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using Xunit;

namespace RALBENOR.Tests.Controls;

public class ControlsTests
{
    /// <summary>
    /// A test command that records every Execute parameter in Runs and then calls OnRun. CanExecute
    /// is true unless a delegate is given. Raise fires CanExecuteChanged so a bound control queries
    /// CanExecute again.
    /// </summary>
    private sealed class Cmd(Func<bool>? canExecute = null) : ICommand
    {
        public List<object?> Runs { get; } = new();
        public Action? OnRun { get; init; }
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
        public void Execute(object? parameter) { Runs.Add(parameter); OnRun?.Invoke(); }
        public void Raise() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Width and height are fixed so each control gets real bounds to press on.
    /// </summary>
    private static Window Show(Control content)
    {
        var window = new Window { Width = 400, Height = 200, Content = content };
        window.Show();
        window.UpdateLayout();
        // One rendered frame, so hit testing sees what layout just placed.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // Runs queued dispatcher work, so updates posted during show and layout are done before
        // the test goes on.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Converts the visual's own centre to window coordinates. The forced Value assumes the visual
    /// is shown in that window, since TranslatePoint gives null for visuals in different trees.
    /// </summary>
    private static Point CentreOf(Visual visual, Window window) =>
        visual.TranslatePoint(new Point(visual.Bounds.Width / 2, visual.Bounds.Height / 2), window)!.Value;

    /// <summary>
    /// A left press and release at the same point, with no move between them.
    /// </summary>
    private static void Click(Window window, Point at)
    {
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
    }

    [AvaloniaFact]
    public void Button_ClickRunsCommandAndRaisesClick()
    {
        var command = new Cmd();
        var button = new RalbenorButton { Text = "Go", Width = 80, Height = 30, Command = command, CommandParameter = 7 };
        var clicks = 0;
        button.Click += (_, _) => clicks++;
        var window = Show(button);

        // A Border named PART_RootBorder among the descendants shows the button's template was
        // applied, so the click lands on real content.
        Assert.NotNull(button.GetVisualDescendants().OfType<Border>().SingleOrDefault(b => b.Name == "PART_RootBorder"));
        Click(window, CentreOf(button, window));

        // The command receives the CommandParameter 7 exactly once, and the Click event is raised
        // once too.
        Assert.Equal(new object?[] { 7 }, command.Runs);
        Assert.Equal(1, clicks);
    }

    [AvaloniaFact]
    public void Button_ToggleModeFlipsStateBeforeTheCommandRuns()
    {
        // Declared first so the command's OnRun lambda can read the button's state at the moment
        // the command runs.
        RalbenorButton button = null!;
        bool? seen = null;
        var command = new Cmd { OnRun = () => seen = button.IsToggled };
        button = new RalbenorButton { Text = "Mute", Width = 80, Height = 30, Mode = RalbenorButtonMode.Toggle, Command = command };
        var window = Show(button);

        Click(window, CentreOf(button, window));

        Assert.True(button.IsToggled);
        // True here proves the toggle flipped before Execute ran, not after.
        Assert.True(seen);
        Assert.Equal(RalbenorToggleState.Active, button.ToggleState);
    }

    [AvaloniaFact]
    public void Button_RefusingCommandDisablesItAndMidiLearnOnlySelects()
    {
        var allowed = false;
        // The delegate reads allowed at each query, so flipping the variable and calling Raise
        // changes the answer.
        var command = new Cmd(() => allowed);
        var button = new RalbenorButton { Text = "Go", Width = 80, Height = 30, Command = command };
        var window = Show(button);
        var centre = CentreOf(button, window);

        Click(window, centre);
        // With CanExecute false the button is disabled, so the click runs nothing.
        Assert.False(button.IsEffectivelyEnabled);
        Assert.Empty(command.Runs);

        allowed = true;
        // Raise makes the button query CanExecute again and come back enabled before the
        // learn-mode click.
        command.Raise();
        button.CanMidiLearn = true;
        button.MidiLearn = true;
        // In MIDI learn mode the click only selects the button; the command stays unrun even
        // though it is now allowed.
        Click(window, centre);

        Assert.True(button.IsSelected);
        Assert.Empty(command.Runs);
    }

    [AvaloniaFact]
    public void NumericUpDown_UpButtonStepsTheValueAsAUserChange()
    {
        // Value 4 with Step 2: one press of the up button should give 6.
        var box = new RalbenorNumericUpDown { Width = 120, Height = 28, Minimum = 0, Maximum = 10, Step = 2, Value = 4 };
        var changes = new List<(double Old, double New)>();
        box.UserValueChanged += (_, e) => changes.Add((e.OldValue, e.NewValue));
        var window = Show(box);
        var up = box.GetVisualDescendants().OfType<RepeatButton>().Single(b => b.Name == "PART_UpButton");

        Click(window, CentreOf(up, window));

        Assert.Equal(6, box.Value);
        // A single user change is reported, carrying both the old value 4 and the new value 6.
        Assert.Equal(new[] { (4.0, 6.0) }, changes);
    }

    [AvaloniaFact]
    public void NumericUpDown_ClampsOrWrapsAtTheBoundsAndIgnoresCodeChanges()
    {
        // Starting at 9 with Step 3, an increment would reach 12, past Maximum 10.
        var box = new RalbenorNumericUpDown { Minimum = 0, Maximum = 10, Step = 3, Value = 9 };
        var userChanges = 0;
        box.UserValueChanged += (_, _) => userChanges++;

        box.Increment();
        // Without Wrap the value clamps at Maximum.
        Assert.Equal(10, box.Value);

        box.Wrap = true;
        box.Increment();
        // With Wrap on, incrementing from the maximum jumps to Minimum 0, and decrementing from 0
        // jumps back to 10.
        Assert.Equal(0, box.Value);
        box.Decrement();
        Assert.Equal(10, box.Value);
        // Increment and Decrement count as user changes: one clamped step and two wrapped steps
        // make 3.
        Assert.Equal(3, userChanges);

        box.Value = 5;
        // A value set from code raises no UserValueChanged.
        Assert.Equal(3, userChanges);
    }

    [AvaloniaFact]
    public void RangeSlider_DraggingTheUpperThumbLowersUpperValue()
    {
        var slider = new RalbenorRangeSlider { Width = 300, Height = 20, Minimum = 0, Maximum = 100, LowerValue = 0, UpperValue = 100 };
        var window = Show(slider);
        var thumb = slider.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "PART_UpperThumb");
        // The upper thumb starts at the right end, since UpperValue equals Maximum 100.
        var start = CentreOf(thumb, window);

        window.MouseDown(start, MouseButton.Left);
        window.MouseMove(start - new Point(60, 0));
        window.MouseUp(start - new Point(60, 0), MouseButton.Left);

        // 60 pixels left on a 300-wide slider must leave the upper value strictly inside the
        // range. The lower value stays at 0.
        Assert.InRange(slider.UpperValue, 1, 99);
        Assert.Equal(0, slider.LowerValue);
    }

    [AvaloniaFact]
    public void Fader_ASelectedFaderFollowsPressesOutsideIt()
    {
        // Shown without its template, whose value font is not among the program's assets.
        var fader = new RalbenorFader { Template = null, Height = 150, ThumbPositionMax = 255, ThumbPosition = 100, IsSelected = true, Enabled = true };
        var window = Show(fader);
        // The region is set after showing and spans window Y 0 to 100, so presses at Y 50 and 46
        // both fall inside it.
        fader.FixturesRegion = new Rect(0, 0, 400, 100);

        // Two presses on the window beside the fader, the second 4 pixels higher: the first takes the start.
        window.MouseDown(new Point(20, 50), MouseButton.Left);
        window.MouseUp(new Point(20, 50), MouseButton.Left);
        window.MouseDown(new Point(20, 46), MouseButton.Left);

        // IsMoved shows the second press moved the fader. Moving upward raised the thumb position
        // above its start of 100.
        Assert.True(fader.IsMoved);
        Assert.True(fader.ThumbPosition > 100);
    }

    [AvaloniaFact]
    public void Fader_ARightPressInsideARegionBelowTheTopKeepsTheDrag()
    {
        var fader = new RalbenorFader { Template = null, Height = 150, ThumbPositionMax = 255, ThumbPosition = 100, IsSelected = true, Enabled = true };
        var window = Show(fader);
        // This region spans window Y 50 to 150, so Y 80 and Y 76 both lie inside it but below its
        // top edge.
        fader.FixturesRegion = new Rect(0, 50, 400, 100);

        // The right press at Y 80 lies inside the region, so it keeps the start, and the next left press, 4 pixels higher, moves the value.
        window.MouseDown(new Point(20, 80), MouseButton.Left);
        window.MouseUp(new Point(20, 80), MouseButton.Left);
        window.MouseDown(new Point(20, 80), MouseButton.Right);
        window.MouseUp(new Point(20, 80), MouseButton.Right);
        window.MouseDown(new Point(20, 76), MouseButton.Left);

        // The right press between the two left presses did not end the drag, so the second left
        // press still moves the value.
        Assert.True(fader.ThumbPosition > 100);
    }

    [AvaloniaFact]
    public void Fader_TheThumbSpansItsTrackFromAMinimumAboveZero()
    {
        // Height 200, name 20, a thumb not yet measured: the thumb travels 200 - 20 - 4 = 176 units.
        var name = new TextBlock { Height = 20 };
        var atMinimum = RalbenorFader.GetThumbOffsetY(new Border(), name, 200, 100, 200, 100, false);
        var atMaximum = RalbenorFader.GetThumbOffsetY(new Border(), name, 200, 100, 200, 200, false);

        // The first call's value yields the full travel offset of 176, and the second's yields 0,
        // the top of the track.
        Assert.Equal((176d, 0d), (atMinimum, atMaximum));
    }

    [AvaloniaFact]
    public void Track_AnInvertedTracksThumbFollowsTheDrag()
    {
        // Width 200 less the 20-pixel thumb leaves 180 pixels of travel for the range 0 to 100.
        // The thumb gets a plain Border template so it has something to hit-test.
        var track = new RalbenorTrack
        {
            Width = 200, Height = 20, Minimum = 0, Maximum = 100, Value = 50, IsInverted = true, Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            Thumb = new Thumb { Width = 20, Template = new FuncControlTemplate<Thumb>((_, _) => new Border { Background = global::Avalonia.Media.Brushes.Gray }) },
        };
        var window = Show(track);
        var start = CentreOf(track.Thumb, window);

        // Maximum is at the left, so 18 pixels to the right (a tenth of the travel) lowers the value by 10.
        window.MouseDown(start, MouseButton.Left);
        window.MouseMove(start + new Point(18, 0), RawInputModifiers.LeftMouseButton);
        window.MouseUp(start + new Point(18, 0), MouseButton.Left);

        // Starting at 50, the inverted track turns the rightward tenth of travel into 50 - 10 =
        // 40, compared to 6 decimal places.
        Assert.Equal(40, track.Value, 6);
    }

    [AvaloniaFact]
    public void Toggle_ClickSwitchesEnabledAndReportsIt()
    {
        var toggle = new RalbenorToggle();
        var reported = new List<bool>();
        toggle.Changed += reported.Add;
        var window = Show(toggle);

        // The toggle starts disabled, so one click turns it on.
        Click(window, CentreOf(toggle, window));

        Assert.True(toggle.Enabled);
        // Changed is raised once with the new state.
        Assert.Equal(new[] { true }, reported);
    }

    [AvaloniaFact]
    public void TutorialPopup_ArrowSideAndCloseButton()
    {
        var popup = new TutorialPopup { Title = "Canvas", Body = "Pick a size", ArrowSide = TutorialArrowSide.Left };
        var closed = 0;
        popup.CloseRequested += (_, _) => closed++;
        var window = Show(popup);

        // Each arrow side raises only its own flag: Left shows the left arrow, and switching to
        // Bottom hides it and shows the bottom arrow.
        Assert.True(popup.ShowLeftArrow);
        popup.ArrowSide = TutorialArrowSide.Bottom;
        Assert.False(popup.ShowLeftArrow);
        Assert.True(popup.ShowBottomArrow);

        var close = popup.GetLogicalDescendants().OfType<RalbenorButton>().Single(b => b.Name == "PART_CloseButton");
        Click(window, CentreOf(close, window));
        // The close button raises CloseRequested exactly once.
        Assert.Equal(1, closed);
    }

    [AvaloniaFact]
    public void AttributeTabs_SelectingATabShowsItsContent()
    {
        var colour = new TextBlock { Text = "colour faders" };
        var beam = new TextBlock { Text = "beam faders" };
        var tabs = new RalbenorAttributeTabControl
        {
            Items =
            {
                new RalbenorAttributeTabItem { Title = "Colour", Content = colour },
                new RalbenorAttributeTabItem { Title = "Beam", Content = beam },
            },
        };
        Show(tabs);
        // With no choice made, the first tab is selected and its content shown.
        Assert.Equal(0, tabs.SelectedIndex);
        Assert.Same(colour, tabs.SelectedContent);

        var beamTab = tabs.GetVisualDescendants().OfType<RalbenorAttributeTabItem>().Single(t => t.Title == "Beam");
        // What a press on the tab does (its pointer handler calls this).
        Assert.True(beamTab.SelectFromUser());

        // The selection moves to the pressed tab, and that tab's content becomes the shown,
        // visible content.
        Assert.Equal(1, tabs.SelectedIndex);
        Assert.Same(beam, tabs.SelectedContent);
        Assert.True(beam.IsEffectivelyVisible);
    }

    /// <summary>
    /// A bare wheel item: only its name and its recording select command differ between instances.
    /// Index is 0 for every tile, so the test finds a tile by its tooltip.
    /// </summary>
    private sealed class Tile(string name) : IWheelTileItem
    {
        public Cmd Select { get; } = new();
        public string Name => name;
        public int Index => 0;
        public byte[]? ImageData => null;
        public int? FacetCount => null;
        public bool HasImage => false;
        public bool IsSelected => false;
        public ICommand SelectCommand => Select;
    }

    [AvaloniaFact]
    public void WheelControl_PressingATileRunsThatSlotsSelectCommand()
    {
        var open = new Tile("Open");
        var red = new Tile("Red");
        var wheel = new RalbenorWheelControl { ItemsSource = new[] { open, red } };
        var window = Show(wheel);

        // The wheel puts each item's Name in its tile button's tooltip, which is how the Red tile
        // is found.
        var redTile = wheel.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == "Red");
        Click(window, CentreOf(redTile, window));

        // Only the pressed slot's command runs; the other slot's stays unrun.
        Assert.Single(red.Select.Runs);
        Assert.Empty(open.Select.Runs);
    }

    [AvaloniaFact]
    public void Knob_VerticalDragAndArrowKeysChangeTheValueInSteps()
    {
        var knob = new RalbenorKnob { Width = 60, Height = 60, Minimum = 0, Maximum = 100, Value = 50 }; // Step left at its default, as the main window's knobs leave it
        var reported = new List<double>();
        knob.UserValueChanged += reported.Add;
        var window = Show(knob);
        var centre = CentreOf(knob, window);

        // The knob draws its arc into PART_canvas, so a non-empty canvas means it rendered.
        Assert.NotEmpty(knob.GetVisualDescendants().OfType<Canvas>().Single(c => c.Name == "PART_canvas").Children);
        window.MouseDown(centre, MouseButton.Left);
        window.MouseMove(centre - new Point(0, 10), RawInputModifiers.LeftMouseButton);
        window.MouseUp(centre - new Point(0, 10), MouseButton.Left);
        // A drag 10 pixels upward raises 50 to 60 at the default step: one unit per pixel. The
        // last reported value matches.
        Assert.Equal(60, knob.Value);
        Assert.Equal(60, reported[^1]);

        knob.Focus();
        // Only a key release is sent, so the knob acts on the release of ArrowDown; it lowers the
        // value by one step, to 59.
        window.KeyReleaseQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
        Assert.Equal(59, knob.Value);
    }

    [AvaloniaFact]
    public void Knob_AClickOnTheArcThatMovesTheValueRunsNoCommand()
    {
        var command = new Cmd();
        var knob = new RalbenorKnob { Width = 60, Height = 60, Maximum = 100, Value = 0, Command = command };
        var window = Show(knob);

        // The top of the arc is the middle of the range.
        Click(window, knob.TranslatePoint(new Point(30, 4), window)!.Value);

        // The value jumps to 50, yet the command stays unrun, because a click that moves the value
        // is not a command press.
        Assert.Equal(50, knob.Value);
        Assert.Empty(command.Runs);
    }

    [AvaloniaFact]
    public void Knob_InMidiLearnAClickOnlySelectsAndKeysAreIgnored()
    {
        // Learn mode is on from the start, so presses and keys should not reach the value.
        var knob = new RalbenorKnob { Width = 60, Height = 60, Maximum = 100, Value = 20, CanMidiLearn = true, MidiLearn = true };
        var window = Show(knob);

        Click(window, CentreOf(knob, window));
        knob.Focus();
        window.KeyReleaseQwerty(PhysicalKey.ArrowUp, RawInputModifiers.None);

        Assert.True(knob.IsSelected);
        // The arrow key left 20 untouched, while the click selected the knob and showed its MIDI
        // tooltip.
        Assert.Equal(20, knob.Value);
        Assert.True(knob.IsMidiTooltipVisible);
    }

    [AvaloniaFact]
    public void TextBox_TypingValidatesAndEnterRunsItsCommand()
    {
        var enter = new Cmd();
        var box = new RalbenorTextBox
        {
            Width = 120, ValidationFunc = s => !s.Contains(' '), ValidationMessage = "no spaces",
            LinkedValues = new List<string> { "taken" }, EnterPressedCommand = enter
        };
        var window = Show(box);
        box.Focus();

        window.KeyTextInput("taken");
        // "taken" matches a linked value, so the uniqueness message shows instead of the
        // validation function's.
        Assert.Equal("value is not unique", box.ValidationError);
        window.KeyTextInput(" x");
        // Typing adds to the text, giving "taken x". That is unique but has a space, so the
        // function's own message replaces the uniqueness one.
        Assert.Equal("no spaces", box.ValidationError);
        Assert.True(box.IsValidationErrorVisible);

        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // Enter runs the command even while the text is invalid, and leaves the text as typed.
        Assert.Single(enter.Runs);
        Assert.Equal("taken x", box.Text);

        box.ShowClearButton = true;
        window.UpdateLayout();
        // A layout pass and a render tick give the newly shown clear button bounds before it is
        // clicked.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        var clear = box.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "PART_ClearButton");
        Click(window, CentreOf(clear, window));
        // Clearing may leave the text empty or null; both count as cleared.
        Assert.Equal("", box.Text ?? "");
    }

    [AvaloniaFact]
    public void TextBox_BackspaceAndTextSetFromCodeAreValidatedToo()
    {
        var box = new RalbenorTextBox { Width = 120, ValidationFunc = s => !s.Contains(' '), ValidationMessage = "no spaces" };
        var window = Show(box);
        box.Focus();

        window.KeyTextInput("a ");
        Assert.True(box.IsValidationErrorVisible);
        window.KeyPressQwerty(PhysicalKey.Backspace, RawInputModifiers.None);
        // Backspace removes the trailing space, and the error hides again once the text is valid.
        Assert.Equal("a", box.Text);
        Assert.False(box.IsValidationErrorVisible);
        box.Text = "b c";
        // Text set from code goes through the same validation as typed text.
        Assert.Equal("no spaces", box.ValidationError);
    }

    [AvaloniaFact]
    public void TextBox_ABoxThatNeverHadFocusIsUnfocused()
    {
        var box = new RalbenorTextBox { Width = 120 };
        Show(box);

        // The :unfocus pseudo-class is present even though the box never had focus and so never
        // lost it.
        Assert.Contains(":unfocus", box.Classes);
    }

    [AvaloniaFact]
    public void TextBox_ReadOnlyShowsPlainTextAndDoubleClickRunsItsCommand()
    {
        var doubleClick = new Cmd();
        var box = new RalbenorTextBox { Width = 120, Text = "Show 1", IsReadOnly = true, DoubleClickCommand = doubleClick, DoubleClickCommandParameter = "rename" };
        var window = Show(box);

        // Read-only mode shows the text in a TextBlock named PART_TextBox rather than an editable
        // box.
        var plain = box.GetVisualDescendants().OfType<TextBlock>().Single(b => b.Name == "PART_TextBox");
        Assert.True(plain.IsVisible);
        var centre = CentreOf(plain, window);
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        window.MouseDown(centre, MouseButton.Left);
        // Two press-release pairs at one point in quick succession form a double click. It runs
        // the command once with its parameter.
        window.MouseUp(centre, MouseButton.Left);

        Assert.Equal(new object?[] { "rename" }, doubleClick.Runs);
    }

    /// <summary>
    /// A plain Fact, since only the view model is used and no UI thread is needed.
    /// </summary>
    [Fact]
    public void FaderAsMidiControl_ARouteBindsAndMovesIt_LearnTakesTheNextEvent()
    {
        var fader = new RALBENOR.ViewModels.Show.FaderViewModel(
            new RALBENOR.Data.Models.State.FixtureFaderState { Id = Guid.NewGuid(), DmxAddress = 1, Maximum = 255 }, null!, null!);
        var cc = new RALBENOR.Data.MidiEventRalbenor { Type = RALBENOR.Data.MidiEventType.Controller, Channel = 2, Id = 7, Value = 127 };

        // The route's action binds the controller's type, channel and id to the fader. It also
        // moves the fader: value 127 gives UserValue 255, the fader's Maximum.
        new RALBENOR.Utils.Automation.MidiToFaderAction(fader).DoAction(new RALBENOR.Utils.Automation.Events.MidiEvent(cc));
        Assert.Equal((RALBENOR.Data.MidiEventType.Controller, (byte)2, (byte)7), (fader.MidiEventType, fader.MidiEventChannel, fader.MidiEventId));
        Assert.Equal(255, fader.UserValue);

        fader.OnMidiEvent(cc with { Id = 8, Value = 0 });
        // An event with id 8 does not match the bound id 7, so the value stays at 255.
        Assert.Equal(255, fader.UserValue);

        RALBENOR.Data.IMidiControl control = fader;
        control.MidiLearn = true;
        control.IsSelected = true;
        // With learn on and the control selected, the next event rebinds the fader to id 9 but
        // does not move its value.
        fader.OnMidiEvent(cc with { Id = 9, Value = 0 });
        Assert.Equal((byte)9, fader.MidiEventId);
        Assert.Equal(255, fader.UserValue);
    }

    [AvaloniaFact]
    public void InteractiveGroup_ChevronCollapsesAndHeaderButtonRunsItsCommand()
    {
        var command = new Cmd();
        var group = new RALBENOR.Avalonia.Views.RalbenorInteractiveGroup
        {
            Header = "Fixtures", ShowCollapseChevron = true, ShowContent = true, Content = new TextBlock { Text = "body" },
            Width = 300, Height = 150,
        };
        group.HeaderButtons.Add(new RALBENOR.Avalonia.Views.HeaderButtonViewModel { FontAwesomeIcon = "fa-solid fa-plus", Command = command, CommandParameter = "add" });
        var window = Show(group);

        var chevron = group.GetVisualDescendants().OfType<Control>().Single(c => c.Name == "ChevronClickArea");
        // The chevron toggles ShowContent, so one click collapses the open group.
        Click(window, CentreOf(chevron, window));
        Assert.False(group.ShowContent);

        var button = group.GetVisualDescendants().OfType<Control>().Single(c => c.Name == "HeaderButtonClickArea");
        Click(window, CentreOf(button, window));
        // The header button runs its command with its parameter "add".
        Assert.Equal(new object?[] { "add" }, command.Runs);
    }

    [AvaloniaFact]
    public void DockHost_ClosingAPanelHidesItWithAToastWhoseUndoBringsItBack()
    {
        // The toast's work runs through the Avalonia scheduler, so dispatcher runs in the test
        // drive it.
        var host = new RalbenorDockHost { Width = 400, Height = 200, PageId = "page", ToastScheduler = global::Avalonia.ReactiveUI.AvaloniaScheduler.Instance,
            PanelHiddenHintText = "See Panels", CenterContent = new TextBlock { Text = "centre" } };
        host.RegisterPanel("fixtures", new TextBlock { Text = "F" }, "Fixtures", RALBENOR.Data.Models.Store.DockLayout.DockZonePosition.Left);
        host.RegisterPanel("groups", new TextBlock { Text = "G" }, "Groups", RALBENOR.Data.Models.Store.DockLayout.DockZonePosition.Left);
        var window = Show(host);
        host.ResetToDefaultLayout();
        window.UpdateLayout();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // The layout reset fills the zones after the window is shown, so another layout pass,
        // render and dispatcher run are needed before the zone has children to click.
        Dispatcher.UIThread.RunJobs();

        var leftZone = host.GetVisualDescendants().OfType<StackPanel>().Single(p => p.Name == "PART_LeftZone");
        Assert.Equal(2, leftZone.Children.Count);
        // The first header button area in the first panel is taken as that panel's close control.
        var close = leftZone.Children[0].GetVisualDescendants().OfType<Control>().First(c => c.Name == "HeaderButtonClickArea");
        Click(window, CentreOf(close, window));

        // Closing removes the panel from the zone, records it as just hidden and lists it among
        // the closed panels.
        Assert.Single(leftZone.Children);
        Assert.Equal("fixtures", host.JustHiddenPanelId);
        Assert.Equal("fixtures", Assert.Single(host.GetClosedPanels()).DockId);
        var undo = host.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "PART_ToastUndo");
        // The toast appears after the close, so it needs its own layout and render before its undo
        // button can be hit.
        window.UpdateLayout();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        Click(window, CentreOf(undo, window));

        Assert.Empty(host.GetClosedPanels());
        Assert.Equal(2, leftZone.Children.Count);
        // Undo puts the panel back, empties the closed list and clears the just-hidden id.
        Assert.Null(host.JustHiddenPanelId);
    }

    [AvaloniaFact]
    public void FixturePanel_ClickingTheNameSelectsTheFixture()
    {
        var select = new Cmd();
        var id = Guid.NewGuid();
        var panel = new FixturePanel { FixtureName = "Spot 1", DmxAddress = "1.001", Guid = id, SelectionCommand = select, Width = 200, Height = 120 };
        var window = Show(panel);

        var name = panel.GetVisualDescendants().OfType<TextBlock>().Single(b => b.Name == "FixtureName");
        Click(window, CentreOf(name, window));

        // The selection command receives a FixtureClick whose Fixture is the panel's Guid.
        var click = Assert.IsType<RALBENOR.ViewModels.Show.FixtureClick>(Assert.Single(select.Runs));
        Assert.Equal(id, click.Fixture);
    }

    [AvaloniaFact]
    public async Task UiAutomation_ListsInvokesAndSetsControlsByAutomationId()
    {
        var go = new Cmd();
        var button = new RalbenorButton { Text = "Go", Width = 80, Height = 30, Command = go };
        global::Avalonia.Automation.AutomationProperties.SetAutomationId(button, "Test.Go");
        var knob = new RalbenorKnob { Width = 60, Height = 60, Maximum = 100, Value = 10 };
        global::Avalonia.Automation.AutomationProperties.SetAutomationId(knob, "Test.Level");
        var window = Show(new StackPanel { Children = { button, knob } });
        // The automation reaches controls through the window the delegate returns, and finds them
        // by automation id.
        var automation = new RALBENOR.Avalonia.Automation.UiAutomation(() => window);

        var listed = await automation.ListAsync(null, null, 50);
        Assert.Contains(listed, e => e.AutomationId == "Test.Go");
        Assert.Contains(listed, e => e.AutomationId == "Test.Level");

        // Invoking by id runs the button's command.
        await automation.InvokeAsync(new RALBENOR.Data.Services.UiTarget("Test.Go"));
        Assert.Single(go.Runs);

        // The string "40" becomes the knob's value, and the returned description carries the
        // knob's Maximum.
        var level = await automation.SetValueAsync(new RALBENOR.Data.Services.UiTarget("Test.Level"), "40");
        Assert.Equal(40, knob.Value);
        Assert.Equal(100, level.Maximum);

        // An id that no control carries makes the call throw UiAutomationException.
        await Assert.ThrowsAsync<RALBENOR.Data.Services.UiAutomationException>(
            () => automation.InvokeAsync(new RALBENOR.Data.Services.UiTarget("Test.Missing")));
    }

    [AvaloniaFact]
    public void ColorPicker_PickingOnTheWheelSetsTheRgbRanges()
    {
        var picker = new RALBENOR.Avalonia.Views.Controls.ColorPicker { Width = 200, MaximumRed = 255, MaximumGreen = 255, MaximumBlue = 255 };
        var window = Show(picker);
        var wheel = picker.GetVisualDescendants().OfType<RALBENOR.Avalonia.Views.Controls.ColorTools.ColorWheel>().Single();
        var before = (picker.LowRed, picker.LowGreen, picker.LowBlue);

        // A point at 85% of the wheel's width and half its height lies right of centre, where the
        // test expects a red-leaning colour.
        var at = wheel.TranslatePoint(new Point(wheel.Bounds.Width * 0.85, wheel.Bounds.Height / 2), window)!.Value;
        Click(window, at);
        // Runs any update the click queued, so the picker's ranges are set before the asserts.
        Dispatcher.UIThread.RunJobs();

        var (low, _) = wheel.PickedColors;
        Assert.NotEqual(before, (picker.LowRed, picker.LowGreen, picker.LowBlue));
        // The picker's low red tracks the wheel's picked low colour within one unit of rounding.
        Assert.InRange(picker.LowRed, low.R - 1, low.R + 1);
        Assert.True(picker.LowRed > picker.LowGreen);
    }

    [AvaloniaFact]
    public void ColorPicker_PickingTheWheelsCentrePicksWhite()
    {
        var picker = new RALBENOR.Avalonia.Views.Controls.ColorPicker { Width = 200, MaximumRed = 255, MaximumGreen = 255, MaximumBlue = 255 };
        var window = Show(picker);
        var wheel = picker.GetVisualDescendants().OfType<RALBENOR.Avalonia.Views.Controls.ColorTools.ColorWheel>().Single();

        // The exact centre of the wheel.
        Click(window, wheel.TranslatePoint(new Point(wheel.Bounds.Width / 2, wheel.Bounds.Height / 2), window)!.Value);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(System.Drawing.Color.White.ToArgb(), wheel.PickedColors.Low.ToArgb());
        // White reaches the picker as 255 for each channel, matching the maximums of 255.
        Assert.Equal((255d, 255d, 255d), (picker.LowRed, picker.LowGreen, picker.LowBlue));
    }
}
