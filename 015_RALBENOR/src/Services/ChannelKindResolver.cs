using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;

namespace RALBENOR.Services;

/// <summary>
/// Live <see cref="IChannelKindResolver"/>. Fixture-bound faders hold a DMX address and a derived
/// channel kind; virtual faders hold no address and resolve against their fixture, carrying the
/// <see cref="AttributeKind.Virtual"/> sentinel kind.
/// </summary>
public sealed class ChannelKindResolver(IFixtureStore fixtures, IConfigurationStore config) : IChannelKindResolver
{
    private readonly IFixtureStore _fixtures = fixtures ?? throw new ArgumentNullException(nameof(fixtures));

    private readonly IConfigurationStore _config = config ?? throw new ArgumentNullException(nameof(config));

    /// <summary>
    /// The semantic identity behind a fader, or <see langword="null"/> when the fader has no
    /// resolvable identity: a patched fader whose address is no longer represented, or a virtual
    /// fader whose fixture has been removed.
    /// </summary>
    public AttributeKey? ResolveKey(Guid faderId)
    {
        // No current show or no fader list means nothing can resolve.
        ImmutableListWithValueSemantics<FaderState>? faders = this._config.Current?.ActiveFaders;
        if (faders is null)
        {
            return null;
        }

        FaderState? fader = null;
        // Linear scan; the first fader with a matching id wins.
        foreach (FaderState candidate in faders)
        {
            if (candidate.Id == faderId)
            {
                fader = candidate;
                break;
            }
        }

        if (fader is null)
        {
            return null;
        }

        if (fader.IsVirtual)
        {
            // A virtual fader has no address; it resolves only while it names an owning fixture.
            return fader.OwnerFixtureId == Guid.Empty
                    ? null
                    : new AttributeKey(fader.OwnerFixtureId, AttributeKind.Virtual);
        }

        int address = fader.DmxAddress;
        // Addresses are 1-based; zero or negative means the fader is not patched.
        if (address < 1)
        {
            return null;
        }

        // Splits an absolute address into universe and in-universe address, 512 channels per
        // universe, both 1-based. For example, 513 gives universe 2, address 1, and 1024 gives
        // universe 2, address 512.
        ushort universe = (ushort)(((address - 1) / AppConstraints.UniverseSize) + 1);
        ushort addressInUniverse = (ushort)(((address - 1) % AppConstraints.UniverseSize) + 1);
        FixtureRecord? fixture = this._fixtures.GetFixtureAtAddress(universe, addressInUniverse);
        if (fixture is null)
        {
            return null;
        }

        // The fixture found covers this address, but the offset is still checked against its
        // channel count before the channel lookup.
        int offset = address - fixture.AbsoluteStartAddress;
        if (offset < 0 || offset >= fixture.Channels.Length)
        {
            return null;
        }

        ChannelRecord? channel = null;
        foreach (ChannelRecord candidate in fixture.Channels)
        {
            // Channels are matched by their stored offset, not by array index, so the channel
            // order in the array does not matter.
            if (candidate.Offset == offset)
            {
                channel = candidate;
                break;
            }
        }

        return channel is null ? null : new AttributeKey(fixture.Id, ChannelKinds.ToAttributeKind(channel.Metadata.Function));
    }

    public Guid? ResolveFader(AttributeKey key) => this.FindChannel(key)?.Id;

    /// <summary>
    /// The absolute DMX start address of the fader targeted by a fader-carrying mutation, read from the
    /// fader list of the current show. Virtual and absent faders have no address.
    /// </summary>
    public int? ResolveDmxAddress(ChannelTarget target)
    {
        if (target.ChannelId == Guid.Empty)
        {
            return null;
        }

        ImmutableListWithValueSemantics<FaderState>? faders = this._config.Current?.ActiveFaders;
        if (faders is null)
        {
            return null;
        }

        foreach (FaderState fader in faders)
        {
            if (fader.Id != target.ChannelId)
            {
                continue;
            }

            // Only the first fader with this id is considered; a virtual or unpatched match yields
            // null rather than continuing the search.
            return !fader.IsVirtual && fader.DmxAddress >= 1 ? fader.DmxAddress : null;
        }

        return null;
    }

    /// <summary>
    /// The fixture channel an <see cref="AttributeKey"/> resolves to, or null when the fixture is no
    /// longer in the roster or holds no channel of that function.
    /// </summary>
    private ChannelRecord? FindChannel(AttributeKey key)
    {
        // Virtual keys have no backing channel, so they never map to a fader.
        if (key.FixtureId == Guid.Empty || key.Kind == AttributeKind.Virtual)
        {
            return null;
        }

        FixtureRecord? fixture = this._fixtures.GetFixture(key.FixtureId);
        if (fixture is null)
        {
            return null;
        }

        foreach (ChannelRecord channel in fixture.Channels)
        {
            // The first channel whose function maps to the kind wins, so a fixture with two
            // channels of one kind always resolves to the earlier one.
            if (ChannelKinds.ToAttributeKind(channel.Metadata.Function) == key.Kind)
            {
                return channel;
            }
        }

        return null;
    }
}
