using System.Collections.Generic;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;

namespace RALBENOR.Mutations;

/// <summary>
/// The vocabulary the data layer reviews/describes with — plain words with an English
/// fallback, no localization dependencies. The shared <b>objects</b> of reviewing
/// and the changelog, so every noun a user reads is one literal here rather than a string
/// duplicated at each fold and factory.
/// </summary>
public static class ReviewWords
{
    /// <summary>
    /// Resource key -> English template catalogue for every reviewer/changelog noun and
    /// sentence exposed by <see cref="ReviewText" />. Never read by the data layer itself;
    /// a registration test reads it to prove every key has an en-US value and therefore
    /// cannot become a missing resource lookup.
    /// </summary>
    public static IReadOnlyList<(string Key, string Text)> Catalogue => _catalogue;

    /// <summary>
    /// Filled as a side effect of static initialization: each T call during field init, then the
    /// static constructor, appends. The list holds every key only after the class has been touched.
    /// </summary>
    private static readonly List<(string Key, string Text)> _catalogue = [];

    /// <summary>
    /// Registers the key/English pair in the catalogue and returns the noun, so declaring a word
    /// and cataloguing it cannot drift apart. Calling it again after initialization would append a
    /// duplicate entry.
    /// </summary>
    private static ReviewText T(string key, string text)
    {
        // This runs while static fields initialize, so _catalogue must stay declared above every
        // field that calls T; C# runs static field initializers in textual order, and a null list
        // here would throw during type initialization.
        _catalogue.Add((key, text));
        return new ReviewText(text, key);
    }

    /// <summary>The show: a scene member, the default scene, canvas settings.</summary>
    public static readonly ReviewText Scene = T("ReviewRow_Scene", "Scene");

    /// <summary>A scene's default-materialization flag.</summary>
    public static readonly ReviewText DefaultScene = T("ReviewRow_DefaultScene", "Default scene");

    /// <summary>The shared canvas bounds edited on the stage.</summary>
    public static readonly ReviewText CanvasSettings = T("ReviewRow_CanvasSettings", "Canvas settings");

    /// <summary>A fixture's / group's interactive placement.</summary>
    public static readonly ReviewText LedPosition = T("ReviewRow_LedPosition", "LED position");

    /// <summary>A fixture's 2D LED placement.</summary>
    public static readonly ReviewText LedMapped = T("ReviewRow_LedMapped", "LED mapped");

    /// <summary>A scene member's fade-in time.</summary>
    public static readonly ReviewText FadeIn = T("ReviewRow_FadeIn", "Fade in");

    /// <summary>The programmer field masters — fader level and temporal (speed) rate.</summary>
    public static readonly ReviewText Masters = T("ReviewRow_Masters", "Masters");

    /// <summary>A master's level domain.</summary>
    public static readonly ReviewText Level = T("ReviewRow_Level", "Level");

    /// <summary>A master's speed domain; also the speed attribute-kind reading.</summary>
    public static readonly ReviewText Speed = T("ReviewRow_Speed", "Speed");

    /// <summary>A field's On state (a boolean domain's high reading).</summary>
    public static readonly ReviewText On = T("ReviewRow_On", "On");

    /// <summary>A field's Off state (a boolean domain's low reading, including trigger).</summary>
    public static readonly ReviewText Off = T("ReviewRow_Off", "Off");

    /// <summary>The "nothing assigned / nothing chosen" answer.</summary>
    public static readonly ReviewText None = T("ReviewRow_None", "None");

    /// <summary>The automation bindings as a whole.</summary>
    public static readonly ReviewText Automation = T("ReviewRow_Automation", "Automation");

    /// <summary>One oscillator record.</summary>
    public static readonly ReviewText Oscillator = T("ReviewRow_Oscillator", "Oscillator");

    /// <summary>Several oscillator records (the library's whole-list subject).</summary>
    public static readonly ReviewText Oscillators = T("ReviewRow_Oscillators", "Oscillators");

    /// <summary>One virtual dimmer (waterfall) record.</summary>
    public static readonly ReviewText VirtualDimmer = T("ReviewRow_VirtualDimmer", "Virtual Dimmer");

    /// <summary>An audio file trigger, as the noun of its binding.</summary>
    public static readonly ReviewText Audio = T("ReviewRow_Audio", "Audio");

    /// <summary>A MIDI note/CC trigger, as the noun of its binding.</summary>
    public static readonly ReviewText Midi = T("ReviewRow_Midi", "MIDI");

    /// <summary>A VST plugin trigger, as the noun of its binding.</summary>
    public static readonly ReviewText Vst = T("ReviewRow_Vst", "VST");

    /// <summary>A program row without an author-given name.</summary>
    public static readonly ReviewText UnnamedProgram = T("ReviewRow_UnnamedProgram", "(unnamed program)");

    /// <summary>A waveform function reading.</summary>
    public static readonly ReviewText Sine = T("ReviewRow_Sine", "Sine");

    /// <summary>A waveform function reading.</summary>
    public static readonly ReviewText Square = T("ReviewRow_Square", "Square");

    /// <summary>A waveform function reading.</summary>
    public static readonly ReviewText Triangle = T("ReviewRow_Triangle", "Triangle");

    /// <summary>A waveform function reading.</summary>
    public static readonly ReviewText RampUp = T("ReviewRow_RampUp", "Ramp up");

    /// <summary>A waveform function reading.</summary>
    public static readonly ReviewText RampDown = T("ReviewRow_RampDown", "Ramp down");

    /// <summary>Attribute-kind / family reading for an uncategorized attribute or catch-all family.</summary>
    public static readonly ReviewText Other = T("ReviewRow_Other", "Other");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Intensity = T("ReviewRow_Intensity", "Intensity");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Red = T("ReviewRow_Red", "Red");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Green = T("ReviewRow_Green", "Green");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Blue = T("ReviewRow_Blue", "Blue");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText White = T("ReviewRow_White", "White");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Amber = T("ReviewRow_Amber", "Amber");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText UltraViolet = T("ReviewRow_UltraViolet", "UltraViolet");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Lime = T("ReviewRow_Lime", "Lime");

    /// <summary>An attribute-kind / family reading.</summary>
    public static readonly ReviewText Color = T("ReviewRow_Color", "Color");

    /// <summary>An attribute-kind / family reading.</summary>
    public static readonly ReviewText Position = T("ReviewRow_Position", "Position");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Pan = T("ReviewRow_Pan", "Pan");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Tilt = T("ReviewRow_Tilt", "Tilt");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Gobo = T("ReviewRow_Gobo", "Gobo");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Iris = T("ReviewRow_Iris", "Iris");

    /// <summary>An attribute-kind / family reading.</summary>
    public static readonly ReviewText Strobe = T("ReviewRow_Strobe", "Strobe");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Zoom = T("ReviewRow_Zoom", "Zoom");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Focus = T("ReviewRow_Focus", "Focus");

    /// <summary>An attribute-kind reading.</summary>
    public static readonly ReviewText Prism = T("ReviewRow_Prism", "Prism");

    /// <summary>Resource key for <see cref="Settings" />. Parent noun + {what}.</summary>
    private const string ResourceKeySettings = "ReviewRow_Settings";

    /// <summary>Resource key for <see cref="ChannelBinding" />.</summary>
    private const string ResourceKeyChannelBinding = "ReviewRow_ChannelBinding";

    /// <summary>Resource key for the one-change <see cref="OtherChanges" /> sibling.</summary>
    private const string ResourceKeyOtherOne = "ReviewRow_OtherChange_One";

    /// <summary>Resource key, and one-argument (grouped count) template, for <see cref="OtherChanges" />.</summary>
    private const string ResourceKeyOtherMany = "ReviewRow_OtherChanges";

    /// <summary>
    /// These English templates serve two purposes: the catalogue entries and the eager Text built
    /// by the factories below. Changing one changes both the fallback and the registered en-US
    /// value.
    /// </summary>
    private const string SettingsTemplate = "{0} settings";
    /// <summary>
    /// Takes two arguments: the channel's label first, then the source noun. For example, ("Ch 3",
    /// Midi) gives "Ch 3 MIDI".
    /// </summary>
    private const string ChannelBindingTemplate = "{0} {1}";
    /// <summary>
    /// The singular form has no placeholder, so OtherChanges(1) carries no args and the resolved
    /// template is returned as is.
    /// </summary>
    private const string OtherOneText = "1 other change";
    /// <summary>
    /// OtherChanges(5) gives "5 other changes"; zero and negative counts also take this plural
    /// form, for example "0 other changes".
    /// </summary>
    private const string OtherManyTemplate = "{0} other changes";

    /// <summary>
    /// Field initializers run before a static constructor body, so these entries land after every
    /// T-registered noun. Templates and keys used only by other creators are registered here so the
    /// catalogue test covers them too.
    /// </summary>
    static ReviewWords()
    {
        // Registered by hand because the Settings, ChannelBinding and OtherChanges factories build
        // ReviewText directly and never go through T.
        _catalogue.Add((ResourceKeySettings, SettingsTemplate));
        _catalogue.Add((ResourceKeyChannelBinding, ChannelBindingTemplate));
        _catalogue.Add((ResourceKeyOtherOne, OtherOneText));
        _catalogue.Add((ResourceKeyOtherMany, OtherManyTemplate));
        // Only catalogued here; these keys are not used anywhere in this class, and the sentences
        // that use them are built by their own creators, which must pass three, one, two and one
        // arguments respectively.
        _catalogue.Add(("AutomationMidiDetails", "{0} {1}, Ch {2}"));
        _catalogue.Add(("AutomationVstParam", "Param {0}"));
        _catalogue.Add(("AutomationAudioDetails", "{0}, {1}%"));
        _catalogue.Add(("AutomationTriggerFallback", "Trigger {0}"));
        // Plain nouns with no placeholder, registered so that a lookup for these keys always finds
        // an en-US value.
        _catalogue.Add(("Sub", "Sub"));
        _catalogue.Add(("Low", "Low"));
        _catalogue.Add(("Mid", "Mid"));
        _catalogue.Add(("Hi", "Hi"));
    }

    /// <summary>A <c>noun + settings</c>. Always filled: the subject reference is the point.</summary>
    public static ReviewText Settings(ReviewText what) => new(string.Format(SettingsTemplate, what.Text), ResourceKeySettings, [what]);

    /// <summary>
    /// A <c>channel + binding</c>: the channel's project name beside the typed source
    /// noun (<c>Audio</c>/<c>MIDI</c>/<c>VST</c>) — or <c>None</c>/another sentence when
    /// the channel is unbound.
    /// </summary>
    public static ReviewText ChannelBinding(string channelLabel, ReviewText source) => new(string.Format(ChannelBindingTemplate, channelLabel, source.Text), ResourceKeyChannelBinding, [ReviewText.Literal(channelLabel), source]);

    /// <summary>The closing "everything else" row — singular when there is exactly one.</summary>
    public static ReviewText OtherChanges(int count) => count == 1
        ? new(OtherOneText, ResourceKeyOtherOne)
        : new(string.Format(OtherManyTemplate, count), ResourceKeyOtherMany, [ReviewText.Literal(count.ToString())]);

    /// <summary>An attribute kind, in review vocabulary.</summary>
    public static ReviewText Attribute(AttributeKind kind) => kind switch
    {
        AttributeKind.Other => Other,
        AttributeKind.Intensity => Intensity,
        AttributeKind.Red => Red,
        AttributeKind.Green => Green,
        AttributeKind.Blue => Blue,
        AttributeKind.White => White,
        AttributeKind.Amber => Amber,
        AttributeKind.UltraViolet => UltraViolet,
        AttributeKind.Lime => Lime,
        AttributeKind.Color => Color,
        AttributeKind.Pan => Pan,
        AttributeKind.Tilt => Tilt,
        AttributeKind.Gobo => Gobo,
        AttributeKind.Iris => Iris,
        AttributeKind.Strobe => Strobe,
        AttributeKind.Zoom => Zoom,
        AttributeKind.Focus => Focus,
        AttributeKind.Speed => Speed,
        AttributeKind.Prism => Prism,
        _ => ReviewText.Literal(kind.ToString()),
    };

    /// <summary>An attribute family, in review vocabulary.</summary>
    public static ReviewText Family(AttributeFamily family) => family switch
    {
        AttributeFamily.Other => Other,
        AttributeFamily.Intensity => Intensity,
        AttributeFamily.Color => Color,
        AttributeFamily.Position => Position,
        AttributeFamily.Strobe => Strobe,
        _ => ReviewText.Literal(family.ToString()),
    };

    /// <summary>A waveform function (null = None), in review vocabulary.</summary>
    public static ReviewText Waveform(OscillationFunc? func) => func switch
    {
        null => None,
        OscillationFunc.Off => Off,
        OscillationFunc.Sine => Sine,
        OscillationFunc.Square => Square,
        OscillationFunc.Triangle => Triangle,
        OscillationFunc.RampUp => RampUp,
        OscillationFunc.RampDn => RampDown,
        _ => ReviewText.Literal(func.ToString()!),
    };
}
