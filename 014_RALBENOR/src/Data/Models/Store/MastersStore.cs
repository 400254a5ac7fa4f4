/*
 * Stores the master level, the speed and the four automation source switches, and converts them to
 * and from MastersState. Resolve chooses the state at load time. A stored record wins. Otherwise
 * the tempo of the lowest-Order bank seeds the default speed. If there are no banks, the defaults
 * are used unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models;
using MastersState = RALBENOR.Data.Models.State.MastersState;

namespace RALBENOR.Data.Models.Store;

[Serializable]
[XmlRoot("MastersStore")]
public sealed class MastersStore
{
    /// <summary>
    /// Level and Speed start from MastersState.Default, so a missing attribute reads as the default
    /// value.
    /// </summary>
    [XmlAttribute]
    public double Level { get; set; } = RALBENOR.Data.Models.State.MastersState.Default.Level;

    [XmlAttribute]
    public double Speed { get; set; } = RALBENOR.Data.Models.State.MastersState.Default.Speed;

    // Persisted as flat XML attributes (Oscillators, Audio, Midi, Vst). Defaults are on so an absent attribute (older save) reads as "all enabled" rather than silently switching a source off.
    [XmlAttribute]
    [DefaultValue(true)]
    public bool Oscillators { get; set; } = true;

    [XmlAttribute]
    [DefaultValue(true)]
    public bool Audio { get; set; } = true;

    [XmlAttribute]
    [DefaultValue(true)]
    public bool Midi { get; set; } = true;

    [XmlAttribute]
    [DefaultValue(true)]
    public bool Vst { get; set; } = true;

    /// <summary>
    /// The four switches are read from masters.Automation. A null masters throws before anything is
    /// built.
    /// </summary>
    public static MastersStore FromState(MastersState masters)
    {
        ArgumentNullException.ThrowIfNull(masters);

        return new MastersStore
        {
            Level = masters.Level,
            Speed = masters.Speed,
            Oscillators = masters.Automation.Oscillators,
            Audio = masters.Automation.Audio,
            Midi = masters.Automation.Midi,
            Vst = masters.Automation.Vst
        };
    }

    public MastersState ToState() =>
        new(Level, Speed)
        {
            Automation = new AutomationSwitches(Oscillators, Audio, Midi, Vst)
        };

    public static MastersState Resolve(MastersStore? stored, IEnumerable<Bank> banks)
    {
        ArgumentNullException.ThrowIfNull(banks);

        if (stored is not null)
        {
            return stored.ToState();
        }

        // OrderBy is stable, so among banks with equal Order the earlier one wins, and an empty
        // sequence gives null. Banks with Order 2 (tempo 120) and Order 1 (tempo 90) give Speed
        // 90.
        var fallback = banks.OrderBy(static b => b.Order).FirstOrDefault();
        if (fallback is not null)
        {
            return MastersState.Default with { Speed = fallback.Tempo };
        }

        return MastersState.Default;
    }
}
