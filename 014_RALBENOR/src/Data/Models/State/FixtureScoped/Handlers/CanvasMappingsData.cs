/*
 * Keeps canvas LED mappings in step with fixture removal, cloning and undo, using only fixture
 * instance ids as keys. Holds looks for any mapping that names a removed fixture, and Remove uses
 * it as a guard before dropping those mappings. Clone adds, per canvas, a copy of each source
 * fixture's mapping under the clone's id with fader links cleared. Restore re-adds removed
 * fixtures' mappings from a snapshot. Each method copies the canvas list only at the first changed
 * canvas, and otherwise returns the given program instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State.FixtureScoped.Handlers;

/// <summary>
/// Mapping rows held by a program's canvas states.
/// </summary>
/// <remarks>
/// Each canvas mapping names a fixture instance. Folds rewrite only canvas states whose
/// mappings are affected; when no canvas mapping holds any key the program is returned
/// unchanged by reference.
/// </remarks>
public sealed class CanvasMappingsData : IFixtureScopedProgramData
{
    /// <summary>
    /// Shared empty fader list assigned to every stripped LED point, so stripping allocates no list
    /// per point.
    /// </summary>
    private static readonly ImmutableListWithValueSemantics<Guid> empty_fader_ids =
        ImmutableList<Guid>.Empty.WithValueSemantics();

    /// <inheritdoc />
    public bool Holds(ProgramState program, FixtureRemovalKeys keys)
    {
        // Canvas mappings are keyed by fixture only, so keys that carry just channels, addresses
        // or target ids never match here.
        if (keys.FixtureIds.Count == 0)
        {
            return false;
        }

        foreach (CanvasState canvas in program.CanvasStates)
        {
            foreach (FixtureLedMappingState mapping in canvas.FixtureMappings)
            {
                if (keys.FixtureIds.Contains(mapping.FixtureInstanceId))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <inheritdoc />
    public ProgramState Remove(ProgramState program, FixtureRemovalKeys keys)
    {
        // Returning the same instance when nothing matches lets callers detect a no-op by
        // reference.
        if (!Holds(program, keys))
        {
            return program;
        }

        ImmutableListWithValueSemantics<CanvasState> canvases = program.CanvasStates
            .Select(canvas =>
            {
                // Untouched canvases are returned as the same instance; only canvases with a
                // matching mapping are rebuilt.
                if (!canvas.FixtureMappings.Any(mapping => keys.FixtureIds.Contains(mapping.FixtureInstanceId)))
                {
                    return canvas;
                }

                return canvas with
                {
                    FixtureMappings = canvas.FixtureMappings
                        .Where(mapping => !keys.FixtureIds.Contains(mapping.FixtureInstanceId))
                        .ToImmutableList()
                        .WithValueSemantics()
                };
            })
            .ToImmutableList()
            .WithValueSemantics();

        return program with { CanvasStates = canvases };
    }

    /// <inheritdoc />
    public ProgramState Clone(ProgramState program, FixtureCloneKeys keys)
    {
        if (keys.SourceToCloneFixtureId.Count == 0)
        {
            return program;
        }

        ImmutableListWithValueSemantics<CanvasState> source = program.CanvasStates;
        List<CanvasState>? rebuilt = null;

        for (int index = 0; index < source.Count; index++)
        {
            CanvasState canvas = source[index];
            List<FixtureLedMappingState>? added = null;

            // Example: a canvas maps fixtures A and B, and the keys map A to C. A's mapping is
            // found and C is not on the canvas, so a copy for C is appended after the existing
            // mappings, with every LED point's fader ids emptied.
            foreach (KeyValuePair<Guid, Guid> remap in keys.SourceToCloneFixtureId)
            {
                FixtureLedMappingState? sourceMapping = null;
                bool cloneAlreadyMapped = false;

                foreach (FixtureLedMappingState existing in canvas.FixtureMappings)
                {
                    // If a canvas lists the source fixture more than once, the last such mapping
                    // is the one copied.
                    if (existing.FixtureInstanceId == remap.Key)
                    {
                        sourceMapping = existing;
                    }
                    else if (existing.FixtureInstanceId == remap.Value)
                    {
                        cloneAlreadyMapped = true;
                    }
                }

                // Skipping when the clone fixture is already mapped means a repeated clone fold
                // adds nothing.
                if (sourceMapping is null || cloneAlreadyMapped)
                {
                    continue;
                }

                added ??= [];
                added.Add(sourceMapping with
                {
                    FixtureInstanceId = remap.Value,
                    LedPoints = StripFaderParticipation(sourceMapping.LedPoints)
                });
            }

            if (added is null)
            {
                continue;
            }

            // The list is copied once, at the first canvas that changes; later changes write into
            // the same copy by index.
            rebuilt ??= [.. source];
            rebuilt[index] = canvas with
            {
                FixtureMappings = canvas.FixtureMappings.AddRange(added).WithValueSemantics()
            };
        }

        if (rebuilt is null)
        {
            return program;
        }

        return program with
        {
            CanvasStates = rebuilt.ToImmutableList().WithValueSemantics()
        };
    }

    /// <inheritdoc />
    public ProgramState Restore(ProgramState program, ProgramState snapshot, FixtureRemovalKeys keys)
    {
        if (keys.FixtureIds.Count == 0)
        {
            return program;
        }

        // Canvases are matched by id, so a canvas that is absent from the current program gets
        // nothing back, even if the snapshot had mappings on it.
        var sourceById = new Dictionary<Guid, CanvasState>();

        foreach (CanvasState canvas in snapshot.CanvasStates)
        {
            sourceById[canvas.Id] = canvas;
        }

        if (sourceById.Count == 0)
        {
            return program;
        }

        ImmutableListWithValueSemantics<CanvasState> current = program.CanvasStates;
        List<CanvasState>? rebuilt = null;

        for (int index = 0; index < current.Count; index++)
        {
            CanvasState canvas = current[index];

            if (!sourceById.TryGetValue(canvas.Id, out CanvasState source))
            {
                continue;
            }

            // Seeded with the fixtures already mapped on the live canvas; Add returns false for a
            // fixture that is already present or was re-added from an earlier snapshot mapping, so
            // no fixture is mapped twice.
            var survivingFixtures = new HashSet<Guid>(
                canvas.FixtureMappings.Select(mapping => mapping.FixtureInstanceId));
            List<FixtureLedMappingState>? added = null;

            foreach (FixtureLedMappingState sourceMapping in source.FixtureMappings)
            {
                if (!keys.FixtureIds.Contains(sourceMapping.FixtureInstanceId)
                    || !survivingFixtures.Add(sourceMapping.FixtureInstanceId))
                {
                    continue;
                }

                added ??= [];
                // Snapshot mappings are appended unchanged, after the live mappings.
                added.Add(sourceMapping);
            }

            if (added is null)
            {
                continue;
            }

            rebuilt ??= [.. current];
            rebuilt[index] = canvas with
            {
                FixtureMappings = canvas.FixtureMappings.AddRange(added).WithValueSemantics()
            };
        }

        if (rebuilt is null)
        {
            return program;
        }

        return program with
        {
            CanvasStates = rebuilt.ToImmutableList().WithValueSemantics()
        };
    }

    /// <summary>
    /// Removes fader participation so a clone does not track its source's faders.
    /// </summary>
    private static ImmutableListWithValueSemantics<LedPointState> StripFaderParticipation(
        ImmutableListWithValueSemantics<LedPointState> points)
    {
        // Scanning first lets a list with no fader links be returned as the same instance, without
        // building a new one.
        bool hasFaders = false;

        foreach (LedPointState point in points)
        {
            if (point.FaderIds.Count > 0)
            {
                hasFaders = true;
                break;
            }
        }

        if (!hasFaders)
        {
            return points;
        }

        return points
            .Select(point => point.FaderIds.Count == 0
                ? point
                : point with { FaderIds = empty_fader_ids })
            .ToImmutableList()
            .WithValueSemantics();
    }
}
