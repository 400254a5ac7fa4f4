/*
 * Snapshots a bank as an immutable record, copying its settings and wrapping each program in a
 * ProgramState in the same order.
 */
using System;
using System.Linq;
using System.Collections.Immutable;
using CommunityToolkit.Diagnostics;
using static RALBENOR.Utils.Utils;
namespace RALBENOR.Data.Models.State;
public sealed record BankState()
{
    /// <summary>
    /// Set anew for each instance, so record equality tells apart two snapshots of the same bank
    /// unless the Id is given in an initializer.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public BankState(Bank bank) : this()
    {
        Guard.IsNotNull(bank, "bank");
        Autorun = bank.Autorun;
        Looped = bank.Looped;
        Name = bank.Name;
        Order = bank.Order;
        Patching = bank.Patching;
        Programs = ImmutableList.ToImmutableList(bank.Programs.Select(x => new ProgramState(x))).WithValueSemantics();
    }

    public int Autorun { get; init; }
    public bool Looped { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Order { get; init; }
    public string Patching { get; init; } = string.Empty;
    public ImmutableListWithValueSemantics<ProgramState> Programs { get; init; } = new ImmutableListWithValueSemantics<ProgramState>();
}
