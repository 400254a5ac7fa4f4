using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Classifies untyped or control faders by their channel name.
/// </summary>
public sealed class FaderByChannelNameClassificator : IFaderClassificator
{
    private readonly string channelName;

    /// <summary>
    /// Initializes the classificator for one channel name.
    /// </summary>
    /// <param name="channelName">The channel name to match, ignoring case.</param>
    /// <exception cref="ArgumentNullException"><paramref name="channelName"/> is <see langword="null"/>.</exception>
    public FaderByChannelNameClassificator(string channelName)
    {
        this.channelName = channelName ?? throw new ArgumentNullException(nameof(channelName));
    }

    /// <summary>
    /// Gets the channel name matched by this classificator.
    /// </summary>
    public string ChannelName => this.channelName;

    /// <summary>
    /// Determines whether a fader carries the configured channel name.
    /// </summary>
    /// <param name="fader">The fader view model to classify.</param>
    /// <returns>
    /// <see langword="true"/> when the fader's channel type is unknown or a control type and its
    /// name equals <see cref="ChannelName"/> ignoring case; otherwise, <see langword="false"/>.
    /// </returns>
    public bool BelongsToThisClass(IFaderViewModel? fader)
    {
        // A null fader or null settings counts as Unknown, so it passes the type gate and is then
        // judged by name alone.
        ChannelType faderType = fader?.Settings?.ChannelType ?? ChannelType.Unknown;
        // Only unknown or control-category types may match by name, so a named colour or dimmer
        // channel is never caught here.
        if (faderType != ChannelType.Unknown && faderType.GetCategory() != AttributeCategory.Control)
        {
            return false;
        }

        string? name = fader?.Settings?.Name;
        // An empty or missing name never matches, even if ChannelName itself is empty.
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        return name.Equals(this.ChannelName, StringComparison.OrdinalIgnoreCase);
    }
}
