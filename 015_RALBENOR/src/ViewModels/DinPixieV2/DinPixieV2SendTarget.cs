namespace RALBENOR.ViewModels.DinPixieV2;

using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>
/// The group a <c>SendToGroup</c> row distributes one value across the columns of.
/// </summary>
public sealed partial class DinPixieV2SendTarget : ReactiveObject
{
    private readonly IReadOnlyList<DinPixieV2PortViewModel> _ports;
    /// <summary>
    /// Kept as a set for membership checks on an output, separate from the ordered port list.
    /// </summary>
    private readonly IReadOnlySet<byte> _outputs;

    /// <summary>
    /// The group's configured name.
    /// </summary>
    [Reactive]
    private string _title = string.Empty;

    /// <summary>Initializes a new instance of the <see cref="DinPixieV2SendTarget"/> class.</summary>
    public DinPixieV2SendTarget(IReadOnlyList<DinPixieV2PortViewModel> ports)
    {
        ArgumentNullException.ThrowIfNull(ports);
        _ports = ports;
        // Duplicate output numbers collapse to one entry, so this set can hold fewer items than
        // Ports.
        _outputs = ports.Select(port => port.Output).ToHashSet();
    }

    /// <summary>Gets the ports that receive the value, in column order.</summary>
    public IReadOnlyList<DinPixieV2PortViewModel> Ports => _ports;

    /// <summary>Gets the output numbers of <see cref="Ports"/>.</summary>
    public IReadOnlySet<byte> Outputs => _outputs;
}
