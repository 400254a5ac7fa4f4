/*
 * Holds a named group of selectable fixture modes, with an expandable flag that raises ReactiveUI
 * change notifications and a count read straight from the mode collection.
 */
using ReactiveUI;
using RALBENOR.Data.ViewModels;
using ReactiveUI.SourceGenerators;
using System.Collections.ObjectModel;
using RALBENOR.Data.Models.Patch;

namespace RALBENOR.Models;

public sealed partial class CustomFixtureGroup(string name) : ReactiveObject
{
    private readonly string _name = name;
    private readonly ObservableCollection<SelectableItem<CustomFixtureV2>> _modes = [];

    [Reactive]
    private bool _isExpanded;

    public string Name => _name;

    public ObservableCollection<SelectableItem<CustomFixtureV2>> Modes => _modes;

    public int ModeCount => Modes.Count;
}
