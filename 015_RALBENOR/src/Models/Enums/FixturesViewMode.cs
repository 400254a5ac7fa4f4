/*
 * Chooses whether fixtures are shown by universe or by channel.
 */
namespace RALBENOR.Models.Enums;

public enum FixturesViewMode
{
    UniverseView,
    ChannelView
}
