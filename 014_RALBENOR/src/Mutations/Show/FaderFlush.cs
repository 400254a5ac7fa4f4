/*
 * Carries one fader flush: its channel, field set, program data, state and optional attribute key.
 */
using RALBENOR.Data.Models;
using System;

namespace RALBENOR.Mutations.Show;

public readonly record struct FaderFlush(
    Guid ChannelId,
    FaderFields Fields,
    FaderProgramData Data,
    FaderState State,
    AttributeKey? Key);
