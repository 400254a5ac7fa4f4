using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace RALBENOR.Views;

/// <summary>
/// Maps a view model shown as content (DeviceDetailViewModel, DinPixieDeviceHostView.CurrentView, an
/// arranger model ...) to its view in this assembly by name: FooViewModel is shown by FooView, Foo or
/// FooControl, whichever is a control (not a window) with a parameterless constructor.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    private static readonly ConcurrentDictionary<Type, Type?> ViewTypes = new();

    private static readonly Lazy<ILookup<string, Type>> Views = new(() => typeof(ViewLocator).Assembly.GetTypes()
        .Where(t => typeof(Control).IsAssignableFrom(t) && !typeof(Window).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetConstructor(Type.EmptyTypes) != null)
        .ToLookup(t => t.Name));

    public Control? Build(object? param) =>
        param is not null && FindView(param.GetType()) is { } view ? (Control)Activator.CreateInstance(view)! : null;

    public bool Match(object? data) => data is not null && FindView(data.GetType()) is not null;

    private static Type? FindView(Type viewModel) => ViewTypes.GetOrAdd(viewModel, vm =>
    {
        var name = vm.Name.Split('`')[0];
        if (!name.EndsWith("ViewModel", StringComparison.Ordinal)) return null;
        var stem = name[..^"ViewModel".Length];
        return new[] { stem + "View", stem, stem + "Control" }
            .SelectMany(n => Views.Value[n])
            .FirstOrDefault();
    });
}
