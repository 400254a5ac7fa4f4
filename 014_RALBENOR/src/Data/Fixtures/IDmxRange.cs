/*
 * A DMX byte span from Min to Max, tagged with a channel function category.
 */
namespace RALBENOR.Data.Fixtures;

public interface IDmxRange
{
    byte Min { get; }
    byte Max { get; }
    ChannelFunctionCategory Category { get; }
}
