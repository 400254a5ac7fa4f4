/*
 * Sets the fade-in time, in seconds, of one program identified by id.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record SetProgramFadeIn(
    Guid ProgramId,
    double FadeInSeconds)
    : IPerformanceShowMutation
{
    public string            Description => "Set program fade-in";
    /// <summary>
    /// One key pairing the program id with the ProgramFade kind.
    /// </summary>
    public IEnumerable<AttributeKey> Touches     => [new(ProgramId, AttributeKind.ProgramFade)];

    public ShowState Apply(ShowState state) => state.WithUpdatedProgramFadeIn(ProgramId, FadeInSeconds);
}
