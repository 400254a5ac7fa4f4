/*
 * Immutable show description holding its parameters and either a set of universes or a list of
 * standalone frames, chosen by which constructor is called; the unused collection is set empty
 * rather than null. EndUtc is optional and can be set only in an object initializer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using RALBENOR.Data.Models.Network;
using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.Output.Models;

public sealed record class Eshow : IEshow
{
    private readonly IEshowParameters _parameters;
    private readonly IEnumerable<IUniverse> _universes;
    private readonly IEnumerable<StandaloneShowFrame> _frames;
    private readonly DateTimeOffset? _endUtc;

    public Eshow(IEshowParameters parameters, IEnumerable<IUniverse> universes)
    {
        _parameters = parameters;
        _universes = universes;
        _frames = [];
    }

    public Eshow(IEshowParameters parameters, IEnumerable<StandaloneShowFrame> frames)
    {
        _parameters = parameters;
        _frames = frames;
        _universes = [];
    }

    public IEshowParameters Parameters => _parameters;
    public IEnumerable<IUniverse> Universes => _universes;
    public IEnumerable<StandaloneShowFrame> Frames => _frames;
    public DateTimeOffset? EndUtc
    {
        get => _endUtc;
        init => _endUtc = value;
    }
}
