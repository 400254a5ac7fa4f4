/*
 * XML-serialized pair of a fixture id and its byte value, both attributes.
 */
using System;
using System.Xml.Serialization;

namespace RALBENOR.Data.Models;

[Serializable]
public sealed record VirtualDimmerStore
{
    [XmlAttribute] public Guid FixtureId { get; init; }
    [XmlAttribute] public byte Value { get; init; }
}
