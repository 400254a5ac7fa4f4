/*
 * Badge a status tile can show: none, success, recording, or sending.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace RALBENOR.Avalonia.Views.Controls;

public enum RalbenorStatusTileBadge
{
    None,
    Success,
    Recording,
    Sending
}
