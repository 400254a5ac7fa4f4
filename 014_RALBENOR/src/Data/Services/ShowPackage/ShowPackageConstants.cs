/*
 * Holds the format version, backup naming, and the byte codes and fixed section sizes shared by
 * the show-package encoders and serializer. The encoding, binding-type, action and MIDI codes are
 * tag bytes written into the binary stream, so changing any of them changes the format readers
 * must parse.
 */
namespace RALBENOR.Data.Services.ShowPackage;

public static class ShowPackageConstants
{
    public const ushort FormatVersion = 2;
    public const string BackupsFolderName = "_backups";
    /// <summary>
    /// Derived from FormatVersion, so with version 2 the marker file is
    /// ".ralbenor-backup-format-v2.done", and the name changes whenever the version does.
    /// </summary>
    public static string MigrationMarkerFileName => $".ralbenor-backup-format-v{FormatVersion}.done";

    // Program value encoding types
    public const byte EncodingDense = 0;
    public const byte EncodingSparse = 1;
    public const byte EncodingDelta = 2;

    // OSC target flag
    public const byte OscTargetRange = 0;
    public const byte OscTargetIndividual = 1;

    // Output binding types
    public const byte OutputTypeDmx = 0;
    public const byte OutputTypeArtNet = 1;

    // Footswitch/MIDI action types
    public const byte ActionNone = 0;
    public const byte ActionProgramNext = 1;
    public const byte ActionProgramPrev = 2;
    public const byte ActionTapTempo = 3;
    public const byte ActionBankNext = 4;
    public const byte ActionBankPrev = 5;
    public const byte ActionBlackout = 6;
    public const byte ActionMasterToggle = 7;

    // MIDI event types
    public const byte MidiTypeDisabled = 0;
    public const byte MidiTypeNoteOn = 1;
    public const byte MidiTypeNoteOff = 2;
    public const byte MidiTypeCc = 3;

    // Defaults
    public const ushort DefaultDoubleClickWindowMs = 250;
    public const ushort DefaultClickAndHoldThresholdMs = 500;

    // Fixed header sizes
    public const int ShowHeaderSize = 13;
    public const int FixtureSegmentSize = 5;
    public const int FootswitchConfigSize = 10;
    public const int MidiNavigationSize = 12;
    /// <summary>
    /// 9 bytes = data offset 4 + program count 2 + autorun 2 + looped flag 1. The serializer uses
    /// this stride to seek back and patch each entry's offset.
    /// </summary>
    public const int BankIndexEntrySize = 9;
    /// <summary>
    /// Each entry is just the 4-byte absolute offset of that program's data.
    /// </summary>
    public const int ProgramIndexEntrySize = 4;
    public const int ProgramMetadataSize = 5;
    public const int OscillatorParamsSize = 6;
    public const int OscillatorTargetFlagSize = 1;
    public const int OscillatorRangeSize = 4;
    public const int DmxBindingSize = 2;
    public const int ArtNetBindingSize = 8;
}
