/*
 * Immutable records describing a release: its version, release-notes and per-platform installer
 * links, stages, and a fuller form that adds the notes text.
 */
using System.Collections.Generic;
using RALBENOR.Data;
using RALBENOR.Data.Models;

namespace RALBENOR.Models;

public sealed record RalbenorVersionDescription(
	RalbenorVersion VersionNumber,
	string ReleaseNotesUri,
	string WindowsInstallerUri,
	string MacOSInstallerUri,
	IEnumerable<RalbenorStage> Stages
);

public sealed record RalbenorVersionDescriptionFull(
	RalbenorVersionDescription RalbenorVersionDescription,
	string ReleaseNotes
);
