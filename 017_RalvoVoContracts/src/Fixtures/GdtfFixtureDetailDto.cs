/*
 * Extends the base fixture record with detail-view data: ids, validation outcome, review time,
 * version history, raw fixture JSON and edit flags.
 */
using System;
using System.Collections.Generic;

namespace RalvoVo.Contracts.Fixtures;

public sealed record GdtfFixtureDetailDto : GdtfFixtureDto
{
    public Guid GdtfFixtureTypeId { get; init; }
    public Guid? SourceJobId { get; init; }
    public List<string>? ChannelTypes { get; init; }
    /// <summary>
    /// These members are not required, so any left out of the initializer stay null despite their
    /// non-nullable types.
    /// </summary>
    public ValidationResultDto ValidationResult { get; init; }
    public DateTimeOffset? ReviewedAt { get; init; }
    public List<FixtureVersionDto> Versions { get; init; }
    public string FixtureDataJson { get; init; }
    public bool IsEditable { get; init; }
    public bool HasExtractedPdf { get; init; }
}
