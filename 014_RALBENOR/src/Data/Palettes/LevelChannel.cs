namespace RALBENOR.Data.Palettes;

/// <summary>One palette value's coarse channel, paired with its fine channel, when it has one.</summary>
internal readonly record struct LevelChannel(
    Models.State.Palettes.PaletteChannel Key,
    Fixtures.ChannelRecord Coarse,
    Fixtures.ChannelRecord? Fine
)
{
    /// <summary>The channel type the key names.</summary>
    public Fixtures.ChannelType Type => this.Key.Type;

    /// <summary>The coarse channel's definition (the name the colour translator uses).</summary>
    public Fixtures.ChannelRecord Definition => this.Coarse;

    /// <summary>The channel's live level, 0 to 1 (see <see cref="LevelChannels.Read"/>).</summary>
    public double Level(Func<Guid, byte> dmxOf) => LevelChannels.Read(this, dmxOf);
}
