/*
 * Record that pairs a DMX start address and channel limit with a select command.
 */
using System.Windows.Input;

namespace RALBENOR.Data.Models.LedMapping;

public sealed record AddStripPlaceholder(
    uint StartDmxAddress,
    uint MaxDmxChannelLength,
    ICommand SelectCommand)
    : IAddStripPlaceholder;
