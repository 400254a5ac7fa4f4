using System;
using RALBENOR.Data.Models.State;
using RALBENOR.Mutations;

namespace RALBENOR.Data.Services;

/// <summary>
/// Resolves a fader's function in both directions: the <see cref="AttributeKey"/> a fader
/// drives, and its DMX address.
/// </summary>
public interface IChannelKindResolver
{
    /// <summary>The function a fader drives; null where nothing pins one.</summary>
    AttributeKey? ResolveKey(Guid faderId);

    /// <summary>The fader driving a function; null where no fixture does or none is patched.</summary>
    Guid? ResolveFader(AttributeKey key);

    /// <summary>Where a channel target's function is patched. Null where no
    /// fixture owns the function or none is patched.</summary>
    int? ResolveDmxAddress(RALBENOR.Mutations.ChannelTarget target);
}
