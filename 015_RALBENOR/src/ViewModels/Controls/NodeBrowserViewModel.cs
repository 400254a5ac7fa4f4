/*
 * Holds the state behind a node browser control: display-mode and search titles, the name filter,
 * selected nodes, list selection mode and mode-switch commands. The name filter is kept separately
 * for each display mode, so changing modes saves the current text and restores the text last used
 * in the new mode. Filter changes are throttled, moved to the main thread and passed to the
 * current fixture browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Selection;
using RALBENOR.DependencyInjection;
using RALBENOR.Models;
using RALBENOR.ViewModels.Models;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace RALBENOR.ViewModels.Controls;

public sealed partial class NodeBrowserViewModel : RalbenorBaseViewModel, INodeBrowserProvider
{
	/// <summary>
	/// Last filter text for each display mode; a mode with no entry starts with an empty filter.
	/// </summary>
	private IDictionary<FixturesControlDisplayMode, string> _persistNameFilter = new Dictionary<FixturesControlDisplayMode, string>();

	private FixturesControlDisplayMode _currentDisplayMode;

	[Reactive]
	private IFixtureBrowserViewModel? _fixtureBrowser;

	[Reactive]
	private string _displayModeTitle = string.Empty;

	[Reactive]
	private string _searchTitle = string.Empty;

	[Reactive]
	private string _searchToolTip = string.Empty;

	[Reactive]
	private string _nameFilter = string.Empty;

	[Reactive]
	private bool _isSwitchDisplayModeLeftEnabled;

	[Reactive]
	private bool _isSwitchDisplayModeRightEnabled;

	[Reactive]
	private Node? _selectedNode;

	[Reactive]
	private Node? _selectedLightNode;

	[Reactive]
	private Node? _selectedManufactureNode;

	[Reactive]
	private Node? _selectedModeNode;

	[Reactive]
	private SelectionMode _listBoxSelectionMode = SelectionMode.Multiple;

	[Reactive]
	private ICommand? _switchDisplayModeLeft;

	[Reactive]
	private ICommand? _switchDisplayModeRight;

	public FixturesControlDisplayMode CurrentDisplayMode
	{
		get
		{
			return _currentDisplayMode;
		}
		set
		{
			// Saved under the outgoing mode before the field changes; e.g. leaving mode A with
			// filter "led" and entering B gives an empty filter, and returning to A restores
			// "led".
			_persistNameFilter[CurrentDisplayMode] = NameFilter;
			this.RaiseAndSetIfChanged(ref _currentDisplayMode, value, "CurrentDisplayMode");
			NameFilter = _persistNameFilter.TryGetValue(value, out var storedFilter) ? storedFilter : string.Empty;
		}
	}

	public ISelectionManager SelectionManager => base.Services.LedMappingSelectionAdapter.SelectionManager;

	public NodeBrowserViewModel(ViewModelServices services)
		: base(services)
	{
		SetupFilter();
	}

	private void SetupFilter()
	{
		// Emits only once typing pauses for the throttle interval, then hops to the main thread
		// before the fixture browser is updated.
		IObservable<string> source = System.Reactive.Linq.Observable.ObserveOn(this.WhenAnyValue((NodeBrowserViewModel vm) => vm.NameFilter).Throttle(AppConstraints.UserInteractionThrottle), RxApp.MainThreadScheduler);
		Action<string> onNext = ApplyFilter;
		// Tied to the base disposables so the subscription ends with the view model.
		source.Subscribe(onNext).DisposeWith(base.Disposables);
	}

	private void ApplyFilter(string? filter)
	{
		// Does nothing while no fixture browser is set.
		FixtureBrowser?.ApplyFilter(filter);
	}
}
