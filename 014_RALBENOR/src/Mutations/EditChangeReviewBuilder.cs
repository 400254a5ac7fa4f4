/*
 * Builds a review list of attribute changes by comparing a baseline show state with the current
 * one, working from a change summary grouped by program. For each program group, CollectTouches
 * gathers the attributes touched by performance-show mutations, the channels each touch affected,
 * any fader MIDI names, and a count of mutations that touched nothing specific. Build orders those
 * attributes by fixture and kind and hands each to a kind-specific method that reads its before
 * and after values from the two states. Kinds without such a method fall back to comparing a
 * single channel value. Programs, canvases, channels and fixtures are all found by linear scans
 * over banks and fixture lists.
 */
using RALBENOR.Audio;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Mutations;

/// <summary>
/// Holds no state: every method is static and works only from its arguments.
/// </summary>
public static class EditChangeReviewBuilder
{
    /// <summary>
    /// Throws ArgumentNullException if summary, baseline, current or fixtures is null. Audio may be
    /// null, and only the audio-binding text reads it. Rows come out in program-group order; within
    /// a group they follow the attribute order below, with the unitemized row last.
    /// </summary>
    public static EditChangeReview Build(
        ChangeSummary summary,
        ShowState baseline,
        ShowState current,
        IFixtureStore fixtures,
        AudioConfig? audio = null)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(fixtures);

        var changes = new List<AttributeChange>();
        foreach (var group in summary.ProgramChanges)
        {
            // The name comes from the current state, so a program that no longer exists shows the
            // first eight characters of its id.
            var programName = ProgramName(current, group.ProgramId);
            var touched = CollectTouches(group);
            // Each attribute's fixture, in the order its first touch appears.
            var order = new Dictionary<Guid, int>();
            foreach (var attribute in touched.Attributes)
            {
                if (!order.ContainsKey(attribute.FixtureId))
                {
                    order[attribute.FixtureId] = order.Count;
                }
            }

            // Example: touches on fixture X (kind 5), fixture Y (kind 2) and fixture X (kind 1)
            // sort as X kind 1, X kind 5, then Y kind 2. X comes first because its first touch
            // came first. KindOrder puts the default kind after all other kinds.
            foreach (var attribute in touched.Attributes.OrderBy(a => order[a.FixtureId]).ThenBy(a => KindOrder(a.Kind)))
            {
                // Kinds not listed here give null, which sends them to the generic channel
                // comparison below.
                var change = attribute.Kind switch
                {
                    AttributeKind.LedCanvas =>
                        LedCanvasChange(group.ProgramId, programName, attribute, baseline, current),
                    AttributeKind.LedPosition or AttributeKind.LedMapped =>
                        LedPlacementChange(group.ProgramId, programName, attribute, baseline, current, fixtures),
                    AttributeKind.Oscillator =>
                        OscillatorChange(group.ProgramId, programName, attribute, baseline, current, fixtures),
                    AttributeKind.VirtualDimmer =>
                        VirtualDimmerChange(group.ProgramId, programName, attribute, baseline, current, fixtures),
                    AttributeKind.ProgramFade =>
                        FadeInChange(group.ProgramId, programName, attribute, baseline, current),
                    AttributeKind.AutomationOscillators or AttributeKind.AutomationAudio
                        or AttributeKind.AutomationMidi or AttributeKind.AutomationVst =>
                        AutomationSwitchChange(group.ProgramId, programName, attribute, baseline, current),
                    AttributeKind.AudioBinding or AttributeKind.MidiBinding or AttributeKind.VstBinding =>
                        ChannelBindingChange(group.ProgramId, programName, attribute, baseline, current, fixtures, audio, touched.FaderMidiNames),
                    _ => null
                };
                // A kind-specific row replaces the generic one; the continue keeps the same
                // attribute from being added twice.
                if (change != null)
                {
                    changes.Add(change);
                    continue;
                }

                var fixture = fixtures.GetFixture(attribute.FixtureId);
                var fixtureName = fixture?.Name;
                // The indexer cannot miss, because CollectTouches adds each attribute to the list
                // and the channel map together.
                var channel = Channel(touched.Channels[attribute], fixture);
                // Both values stay null when the attribute recorded no channels, so the row shows
                // no old or new value.
                var before = channel is { } c ? ChannelValue(baseline, group.ProgramId, fixture, c, FixtureDictionary(fixtures)) : null;
                var after = channel is { } d ? ChannelValue(current, group.ProgramId, fixture, d, FixtureDictionary(fixtures)) : null;
                changes.Add(Change(
                    group.ProgramId,
                    programName,
                    attribute.FixtureId,
                    ReviewText.Literal(string.IsNullOrEmpty(fixtureName) ? ShortId(attribute.FixtureId) : fixtureName!),
                    attribute,
                    ReviewWords.Attribute(attribute.Kind),
                    Setting(before?.ToString()),
                    Setting(after?.ToString())));
            }

            // Mutations with no itemized touch are merged into one row per program. That row has
            // an empty fixture id, reuses the program name in the fixture column, has no values,
            // and has its family forced to Other.
            if (touched.Unitemized > 0)
            {
                changes.Add(Change(
                    group.ProgramId,
                    programName,
                    Guid.Empty,
                    programName,
                    AttributeKey.Unitemized,
                    ReviewWords.OtherChanges(touched.Unitemized),
                    null,
                    null) with { Family = AttributeFamily.Other });
            }
        }

        return new EditChangeReview(changes, null);
    }

    /// <summary>
    /// Mutations that are not IPerformanceShowMutation are skipped entirely, so they add no
    /// attribute and are not counted as unitemized either.
    /// </summary>
    private static (List<AttributeKey> Attributes, Dictionary<AttributeKey, List<Guid>> Channels, Dictionary<Guid, string> FaderMidiNames, int Unitemized) CollectTouches(ProgramChangeGroup group)
    {
        var attributes = new List<AttributeKey>();
        var byAttribute = new Dictionary<AttributeKey, List<Guid>>();
        var faderMidiNames = new Dictionary<Guid, string>();
        var unitemized = 0;
        foreach (var logged in group.Changes)
        {
            if (logged.SourceMutation is not IPerformanceShowMutation edit)
            {
                continue;
            }

            // Later bindings overwrite earlier names for the same fader id. ChannelBindingChange
            // uses these names when the fader channel cannot be found in the fixture store.
            if (logged.SourceMutation is BindFaderMidi bindFaderMidi)
            {
                foreach (var target in bindFaderMidi.FaderTargets)
                {
                    faderMidiNames[target.Id] = target.Name;
                }
            }

            var anySpecific = false;
            var net = NetEffect.TouchingFaders(logged.SourceMutation);
            foreach (var attribute in edit.Touches)
            {
                // This flag is set before the Unchanged check. A mutation whose touches were all
                // undone is therefore neither itemized nor counted as unitemized.
                anySpecific = true;
                // A null Unchanged set filters nothing.
                if (group.Unchanged?.Contains(attribute) == true)
                {
                    continue;
                }

                // The first touch of an attribute fixes its place in the list. Later touches of
                // the same attribute only append channels, so the channel list can hold
                // duplicates.
                if (!byAttribute.TryGetValue(attribute, out var channels))
                {
                    channels = [];
                    byAttribute[attribute] = channels;
                    attributes.Add(attribute);
                }

                foreach (var channel in net[attribute])
                {
                    channels.Add(channel);
                }
            }

            // Only a mutation whose Touches is empty reaches this count.
            if (!anySpecific)
            {
                unitemized++;
            }
        }

        return (attributes, byAttribute, faderMidiNames, unitemized);
    }

    /// <summary>
    /// Here the attribute's FixtureId holds the canvas id. The label is chosen in four steps. A
    /// changed scene name shows the old and new scene. The same scene with different content
    /// settings shows a Settings label without values. Any other canvas difference shows
    /// CanvasSettings. An unchanged canvas repeats the scene as both values.
    /// </summary>
    private static AttributeChange LedCanvasChange(Guid programId, ReviewText programName, AttributeKey attribute, ShowState baseline, ShowState current)
    {
        var before = CanvasState(baseline, programId, attribute.FixtureId);
        var after = CanvasState(current, programId, attribute.FixtureId);
        // The current canvas name wins, so a renamed canvas shows its new name.
        var name = after?.Name ?? before?.Name ?? ShortId(attribute.FixtureId);
        var beforeScene = CanvasText(before);
        var afterScene = CanvasText(after);
        ReviewText label;
        ReviewText? oldValue = null;
        ReviewText? newValue = null;
        // Comparing the text means that when the canvas is missing from both states, both sides
        // are null and counted as equal.
        if (beforeScene?.Text != afterScene?.Text)
        {
            label = ReviewWords.Scene;
            oldValue = beforeScene;
            newValue = afterScene;
        }
        else if (!Equals(ContentState(before), ContentState(after)))
        {
            // Reached only when the scene name is the same and the selected content state differs.
            label = ReviewWords.Settings(afterScene);
        }
        else if (!Equals(before, after))
        {
            // Reached when the scene and its content match but some other part of the canvas
            // differs.
            label = ReviewWords.CanvasSettings;
        }
        else
        {
            // Nothing differs, so the current scene fills both the old and the new value.
            label = ReviewWords.Scene;
            oldValue = afterScene;
            newValue = afterScene;
        }

        return Change(
            programId,
            programName,
            attribute.FixtureId,
            ReviewText.Literal(name),
            attribute,
            label,
            oldValue,
            newValue);
    }

    /// <summary>
    /// LedMapped reports On or Off depending on whether any of the fixture's LED points is mapped
    /// in each state. LedPosition reports where the first LED point sits, as percentages.
    /// </summary>
    private static AttributeChange LedPlacementChange(Guid programId, ReviewText programName, AttributeKey attribute, ShowState baseline, ShowState current, IFixtureStore fixtures)
    {
        var name = fixtures.GetFixture(attribute.FixtureId)?.Name;
        var fixtureName = ReviewText.Literal(string.IsNullOrEmpty(name) ? ShortId(attribute.FixtureId) : name!);
        if (attribute.Kind == AttributeKind.LedMapped)
        {
            return Change(
                programId,
                programName,
                attribute.FixtureId,
                fixtureName,
                attribute,
                ReviewWords.LedMapped,
                LedPoints(baseline, programId, attribute.FixtureId).Any(p => p.IsMapped) ? ReviewWords.On : ReviewWords.Off,
                LedPoints(current, programId, attribute.FixtureId).Any(p => p.IsMapped) ? ReviewWords.On : ReviewWords.Off);
        }

        // Example: relative centers 0.254 and 0.5 become "25 %, 50 %". With no LED points this
        // returns null, so the value is left empty.
        string? Center(ShowState state)
        {
            var point = LedPoints(state, programId, attribute.FixtureId).FirstOrDefault();
            return point == null
                ? null
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} %, {1:0} %",
                    point.HorizontalRelativeCenter * 100, point.VerticalRelativeCenter * 100);
        }

        return Change(
            programId,
            programName,
            attribute.FixtureId,
            fixtureName,
            attribute,
            ReviewWords.LedPosition,
            Setting(Center(baseline)),
            Setting(Center(current)));
    }

    /// <summary>
    /// The points of each mapping are sorted by ChannelOffset, but mappings keep their canvas
    /// order. The first point is therefore the lowest offset of the first mapping, not across all
    /// mappings. A missing program yields an empty sequence.
    /// </summary>
    private static IEnumerable<LedPointState> LedPoints(ShowState state, Guid programId, Guid fixtureId)
    {
        var program = ProgramState(state, programId);
        return program?.CanvasStates
            .SelectMany(c => c.FixtureMappings)
            .Where(m => m.FixtureInstanceId == fixtureId)
            .SelectMany(m => m.LedPoints.OrderBy(p => p.ChannelOffset)) ?? Enumerable.Empty<LedPointState>();
    }

    /// <summary>
    /// Here the attribute's FixtureId is used as the program id, both for the lookup and for the
    /// fixture column. Example: a fade-in of 1.234 becomes "1.23 s" and 2 becomes "2 s". A null
    /// fade-in leaves the value empty.
    /// </summary>
    private static AttributeChange FadeInChange(Guid programId, ReviewText programName, AttributeKey attribute, ShowState baseline, ShowState current)
    {
        string? Word(ShowState state)
        {
            var fadeIn = ProgramState(state, attribute.FixtureId)?.FadeIn;
            return fadeIn is not { } d ? null : d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s";
        }

        return Change(
            programId,
            programName,
            attribute.FixtureId,
            ProgramName(current, attribute.FixtureId),
            attribute,
            ReviewWords.FadeIn,
            Setting(Word(baseline)),
            Setting(Word(current)));
    }

    /// <summary>
    /// The fixture column always shows the Automation word. The attribute name and the On or Off
    /// values come from AutomationSwitchKinds for the specific kind.
    /// </summary>
    private static AttributeChange AutomationSwitchChange(Guid programId, ReviewText programName, AttributeKey attribute, ShowState baseline, ShowState current)
    {
        return Change(
            programId,
            programName,
            attribute.FixtureId,
            ReviewWords.Automation,
            attribute,
            AutomationSwitchKinds.Name(attribute.Kind),
            Switch(baseline),
            Switch(current));
        // A local function declared after the return is still in scope for the call above.
        ReviewText Switch(ShowState state) => AutomationSwitchKinds.IsOn(attribute.Kind, state) ? ReviewWords.On : ReviewWords.Off;
    }

    /// <summary>
    /// Here the attribute's FixtureId holds the oscillator id. The oscillator is looked up in each
    /// program's group manager. The current one is preferred, so a removed oscillator still shows
    /// its baseline name and targets.
    /// </summary>
    private static AttributeChange OscillatorChange(Guid programId, ReviewText programName, AttributeKey attribute, ShowState baseline, ShowState current, IFixtureStore fixtures)
    {
        var before = ProgramState(baseline, programId)?.GroupManager.Oscillators.FirstOrDefault(o => o.Id == attribute.FixtureId);
        var after = ProgramState(current, programId)?.GroupManager.Oscillators.FirstOrDefault(o => o.Id == attribute.FixtureId);
        var oscillator = after ?? before;
        var name = oscillator?.Name;
        var label = !string.IsNullOrEmpty(name) ? ReviewText.Literal(name!) : ReviewWords.Oscillator;
        // Each fader id is resolved to the fixture that owns it by a full fixture scan. Fader ids
        // with no owner are dropped, and duplicate fixtures collapse to one.
        var targets = (after ?? before)?.FadersIds.Select(id => Channel(fixtures, id).Fixture).OfType<FixtureRecord>().DistinctBy(f => f.Id).ToList();
        targets ??= [];
        // Without any target fixture the oscillator name moves to the fixture column, and the
        // attribute column falls back to the generic word.
        var fixtureLabel = targets.Count > 0 ? label : ReviewWords.Oscillator;

        var beforeForm = ReviewWords.Waveform(before?.Func);
        var afterForm = ReviewWords.Waveform(after?.Func);
        ReviewText? oldValue = beforeForm;
        ReviewText? newValue = afterForm;
        // The same waveform on a changed oscillator means another setting changed, so the row
        // shows a Settings label and no values. An unchanged oscillator keeps both waveform
        // values.
        if (beforeForm.Text == afterForm.Text && !Equals(before, after))
        {
            fixtureLabel = ReviewWords.Settings(fixtureLabel);
            oldValue = null;
            newValue = null;
        }

        return Change(
            programId,
            programName,
            targets.Count > 0 ? targets[0].Id : attribute.FixtureId,
            targets.Count > 0 ? ReviewText.Literal(string.Join(", ", targets.Select(f => string.IsNullOrEmpty(f.Name) ? ShortId(f.Id) : f.Name))) : label,
            attribute,
            fixtureLabel,
            oldValue,
            newValue);
    }

    /// <summary>
    /// The level is computed through ProgramChannelValues when the fixture is in the current
    /// fixture set. Otherwise VirtualDimmer.Effective reads the program's raw values. A missing
    /// program gives an empty value.
    /// </summary>
    private static AttributeChange VirtualDimmerChange(Guid programId, ReviewText programName, AttributeKey attribute, ShowState baseline, ShowState current, IFixtureStore fixtures)
    {
        var name = fixtures.GetFixture(attribute.FixtureId)?.Name;
        var fixtureName = ReviewText.Literal(string.IsNullOrEmpty(name) ? ShortId(attribute.FixtureId) : name!);
        string? Level(ShowState state)
        {
            var all = FixtureDictionary(fixtures);
            return ProgramState(state, programId) is not { } program
                ? null
                : all.TryGetValue(attribute.FixtureId, out var fixture)
                    ? new ProgramChannelValues(program, state.Palettes, all).VirtualDimmerLevel(fixture).ToString()
                    : VirtualDimmer.Effective(program.VirtualDimmerValues, attribute.FixtureId).ToString();
        }

        return Change(
            programId,
            programName,
            attribute.FixtureId,
            fixtureName,
            attribute,
            ReviewWords.VirtualDimmer,
            Setting(Level(baseline)),
            Setting(Level(current)));
    }

    /// <summary>
    /// Here the attribute's FixtureId holds a fader channel id, and the row is reported under the
    /// fixture that owns that channel.
    /// </summary>
    private static AttributeChange ChannelBindingChange(Guid programId, ReviewText programName, AttributeKey attribute, ShowState baseline, ShowState current, IFixtureStore fixtures, AudioConfig? audio, IReadOnlyDictionary<Guid, string> faderMidiNames)
    {
        var noun = attribute.Kind switch
        {
            AttributeKind.AudioBinding => ReviewWords.Audio,
            AttributeKind.MidiBinding => ReviewWords.Midi,
            _ => ReviewWords.Vst
        };
        var (fixture, faderChannel) = Channel(fixtures, attribute.FixtureId);
        // For an unknown channel the name falls back in turn to a fixture with that id, a name
        // recorded by BindFaderMidi, and then the short id. No values are shown.
        if (fixture == null || faderChannel == null)
        {
            var fixtureName = fixtures.GetFixture(attribute.FixtureId)?.Name;
            fixtureName ??= faderMidiNames.GetValueOrDefault(attribute.FixtureId) ?? ShortId(attribute.FixtureId);
            return Change(programId, programName, attribute.FixtureId, ReviewText.Literal(fixtureName), attribute, noun, null, null);
        }

        // A missing program or override compares as a freshly constructed FaderProgramData.
        var before = ProgramState(baseline, programId)?.Overrides.GetValueOrDefault(faderChannel.Id) ?? new FaderProgramData();
        var after = ProgramState(current, programId)?.Overrides.GetValueOrDefault(faderChannel.Id) ?? new FaderProgramData();
        var beforeText = Setting(attribute.Kind, before, audio);
        var afterText = Setting(attribute.Kind, after, audio);
        var label = ReviewWords.ChannelBinding(ChannelDisplayName(faderChannel), noun);
        ReviewText? oldValue = null;
        ReviewText? newValue = null;
        // SettingValue is true when the stored fields match. Values are shown when the texts
        // differ or nothing changed. Example: an audio binding whose level and band stay the same
        // but whose SoundAttack changed has equal texts and unequal fields, so the row gets a
        // Settings label and no values.
        if (beforeText.Text != afterText.Text || SettingValue(attribute.Kind, before, after))
        {
            oldValue = beforeText;
            newValue = afterText;
        }
        else
        {
            label = ReviewWords.Settings(label);
        }

        return Change(
            programId,
            programName,
            fixture.Id,
            ReviewText.Literal(string.IsNullOrEmpty(fixture.Name) ? ShortId(fixture.Id) : fixture.Name),
            attribute,
            label,
            oldValue,
            newValue);
    }

    /// <summary>
    /// A zero level, event type or VST id reads as None. Every kind other than audio and MIDI is
    /// treated as VST.
    /// </summary>
    private static ReviewText Setting(AttributeKind kind, FaderProgramData data, AudioConfig? audio) => kind switch
    {
        AttributeKind.AudioBinding => data.SoundLevel == 0 ? ReviewWords.None : AutomationText.AudioText(audio, data.SoundBandIndex, data.SoundLevel),
        AttributeKind.MidiBinding => data.MidiEventType == 0 ? ReviewWords.None : AutomationText.MidiText(data.MidiEventType, data.MidiEventChannel, data.MidiEventId),
        _ => data.VstId == 0 ? ReviewWords.None : AutomationText.VstText(data.VstId)
    };

    /// <summary>
    /// For audio this also compares attack and release, which the displayed text does not include.
    /// </summary>
    private static bool SettingValue(AttributeKind kind, FaderProgramData before, FaderProgramData after) => kind switch
    {
        AttributeKind.AudioBinding => before.SoundLevel == after.SoundLevel
            && before.SoundAttack == after.SoundAttack
            && before.SoundRelease == after.SoundRelease
            && before.SoundBandIndex == after.SoundBandIndex,
        AttributeKind.MidiBinding => before.MidiEventType == after.MidiEventType
            && before.MidiEventChannel == after.MidiEventChannel
            && before.MidiEventId == after.MidiEventId,
        _ => before.VstId == after.VstId
    };

    /// <summary>
    /// Returns the first fixture whose channel list holds the id, or two nulls if none does.
    /// </summary>
    private static (FixtureRecord? Fixture, ChannelRecord? Channel) Channel(IFixtureStore fixtures, Guid faderId)
    {
        foreach (var fixture in fixtures.GetAllFixtures())
        {
            foreach (var channel in fixture.Channels)
            {
                if (channel.Id == faderId)
                {
                    return (fixture, channel);
                }
            }
        }

        return (null, null);
    }

    /// <summary>
    /// A mapping name takes precedence over the channel's metadata name.
    /// </summary>
    private static string ChannelDisplayName(ChannelRecord channel) => !string.IsNullOrEmpty(channel.MappingName) ? channel.MappingName : channel.Metadata.Name;

    /// <summary>
    /// The first program with a matching id across all banks wins. Null means the state has no such
    /// program.
    /// </summary>
    private static ProgramState? ProgramState(ShowState state, Guid programId)
    {
        foreach (var bank in state.Banks)
        {
            foreach (var program in bank.Programs)
            {
                if (program.Id == programId)
                {
                    return program;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only canvases of the matching program are searched. Null when the program or canvas is
    /// absent.
    /// </summary>
    private static CanvasState? CanvasState(ShowState state, Guid programId, Guid canvasId)
    {
        foreach (var bank in state.Banks)
        {
            foreach (var program in bank.Programs)
            {
                if (program.Id != programId)
                {
                    continue;
                }

                foreach (var canvas in program.CanvasStates)
                {
                    if (canvas.Id == canvasId)
                    {
                        return canvas;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Null for a missing canvas, the default-scene word when no scene is selected, and otherwise
    /// the selected content name.
    /// </summary>
    private static ReviewText? CanvasText(CanvasState? canvas) => canvas == null
        ? null
        : string.IsNullOrEmpty(canvas.SelectedContentName) ? ReviewWords.DefaultScene : ReviewText.Literal(canvas.SelectedContentName);

    // A canvas that names no scene shows the default scene, whose content the page keeps first.
    private static CanvasContentState? ContentState(CanvasState? canvas) => canvas?.ContentStates.FirstOrDefault(s =>
        s.Name == canvas.SelectedContentName || string.IsNullOrEmpty(canvas.SelectedContentName));

    /// <summary>
    /// Picks the recorded channel with the lowest Offset on the fixture, and keeps the earlier id
    /// on ties. Example: ids [a at offset 3, b at offset 1] give b. With no fixture, or no id
    /// matching the fixture, the first recorded id is used. An empty list gives null.
    /// </summary>
    private static Guid? Channel(List<Guid> channels, FixtureRecord? fixture)
    {
        if (channels.Count == 0)
        {
            return null;
        }

        if (fixture == null)
        {
            return channels[0];
        }

        Guid? first = null;
        var firstOffset = int.MaxValue;
        foreach (var channelId in channels)
        {
            foreach (var channel in fixture.Channels)
            {
                if (channel.Id != channelId)
                {
                    continue;
                }

                if (channel.Offset < firstOffset)
                {
                    firstOffset = channel.Offset;
                    first = channelId;
                }

                // Channel ids are unique within a fixture, so the scan stops at the first match.
                break;
            }
        }

        return first ?? channels[0];
    }

    private static int KindOrder(AttributeKind kind) => kind != default ? (int)kind : int.MaxValue;

    /// <summary>
    /// Only the first program with the id is examined. With a known fixture and channel, the value
    /// comes from ProgramChannelValues. Otherwise the raw override is used, or null if there is
    /// none. Either value is clamped, so 300 becomes 255 and -5 becomes 0.
    /// </summary>
    private static byte? ChannelValue(ShowState state, Guid programId, FixtureRecord? fixture, Guid channelId, IReadOnlyDictionary<Guid, FixtureRecord> fixtures)
    {
        foreach (var bank in state.Banks)
        {
            foreach (var program in bank.Programs)
            {
                if (program.Id != programId)
                {
                    continue;
                }

                var channel = fixture?.Channels.FirstOrDefault(c => c.Id == channelId);
                if (fixture != null && channel != null)
                {
                    return (byte)Math.Clamp(new ProgramChannelValues(program, state.Palettes, fixtures).For(fixture, channel).Value, 0, 255);
                }

                return program.Overrides.TryGetValue(channelId, out var data)
                    ? (byte)Math.Clamp(data.Value, 0, 255)
                    : null;
            }
        }

        return null;
    }

    /// <summary>
    /// With no current fixture set, an empty dictionary is returned, so lookups simply miss.
    /// </summary>
    private static IReadOnlyDictionary<Guid, FixtureRecord> FixtureDictionary(IFixtureStore fixtures) =>
        fixtures.Current?.Fixtures ?? System.Collections.Immutable.ImmutableDictionary<Guid, FixtureRecord>.Empty;

    /// <summary>
    /// An empty name gives the unnamed-program word. A program absent from the state gives its
    /// short id.
    /// </summary>
    private static ReviewText ProgramName(ShowState state, Guid programId)
    {
        foreach (var bank in state.Banks)
        {
            foreach (var program in bank.Programs)
            {
                if (program.Id == programId)
                {
                    return string.IsNullOrEmpty(program.Name) ? ReviewWords.UnnamedProgram : ReviewText.Literal(program.Name);
                }
            }
        }

        return ReviewText.Literal(ShortId(programId));
    }

    /// <summary>
    /// Passes null through so that a missing value stays empty in the row.
    /// </summary>
    private static ReviewText? Setting(string? value) => value is null ? null : ReviewText.Literal(value);

    /// <summary>
    /// The row carries both plain text and the ReviewLabels built from the same values. Its family
    /// is derived from the attribute kind unless a caller overrides it with a with expression.
    /// </summary>
    private static AttributeChange Change(Guid programId, ReviewText programName, Guid fixtureId, ReviewText fixtureName, AttributeKey kind, ReviewText attribute, ReviewText? oldValue, ReviewText? newValue)
        => new(programId, programName.Text, fixtureId, fixtureName.Text, kind, attribute.Text, kind.Kind.ToFamily(), oldValue?.Text, newValue?.Text, new ReviewLabels(programName, fixtureName, attribute, oldValue, newValue));

    /// <summary>
    /// Takes the first hex group of the default Guid format, so an id starting "1f2e3d4c-" gives
    /// "1f2e3d4c".
    /// </summary>
    private static string ShortId(Guid id) => id.ToString().Substring(0, 8);
}
