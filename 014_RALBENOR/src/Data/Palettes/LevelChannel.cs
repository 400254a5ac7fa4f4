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
}
