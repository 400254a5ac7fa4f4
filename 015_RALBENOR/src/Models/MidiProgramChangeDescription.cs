using System;

using RALBENOR.Data;
using RALBENOR.Data.ViewModels;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices.Data.Rdm;
namespace RALBENOR.Models
{
    /// <summary>
    /// Represents a description of a MIDI Program Change message.
    /// </summary>
    /// <param name="ReceivedAt">The reception time</param>
    /// <param name="ProgramChangeType">Name of the program change</param>
    /// <param name="ProgramChangeValue">Value of the program change</param>
    public sealed record MidiProgramChangeDescription(DateTimeOffset ReceivedAt, String ProgramChangeType, Byte ProgramChangeValue);
}
