using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using RALBENOR.Data.Models.Store.DockLayout;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Describes a panel that can be placed in a dock zone.
/// </summary>
public record DockablePanelInfo(string DockId, Control Content, string TitleKey, DockZonePosition DefaultZone);
