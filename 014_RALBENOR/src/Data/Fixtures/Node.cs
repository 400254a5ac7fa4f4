/*
 * A tree node for fixture lists that holds child nodes and a filtered view of them. Setting Nodes
 * or Filter rebuilds NodesFiltered. An empty filter copies every child; otherwise only children
 * whose lowercased Name contains the lowercased filter are kept. Selection, favourite flags, the
 * filter and the filtered collection raise property-change notifications through ReactiveUI, while
 * the commands, tooltips, Value and children do not. GetInformation lets listeners supply details
 * when OnGetInformation is called.
 */
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace RALBENOR.Data.Fixtures
{
    public partial class Node : ReactiveObject, IFixtureInformation
    {
        private string _filter = string.Empty;
        private bool _isSelected;
        private Node[] _nodes = [];
        private int _id;
        private string _name = string.Empty;
        private string _tooltip = string.Empty;
        private bool _canBeFavourite;
        private bool _isFavourite;
        /// <summary>
        /// The [Reactive] attribute has the source generator produce a notifying Active property
        /// from this field, which starts true.
        /// </summary>
        [Reactive] private bool _active = true;
        private ObservableCollection<Node> _nodesFiltered = [];
        private object? _value;
        /// <summary>
        /// The group header fields also become generated notifying properties, and the count is
        /// kept as text.
        /// </summary>
        [Reactive] private bool _showGroupHeader;
        [Reactive] private bool _groupHeaderIsPremium;
        [Reactive] private string _groupHeaderCount = string.Empty;
        private ICommand? _configureCommand;
        private string _configureTooltip = string.Empty;
        private ICommand? _editCommand;
        private ICommand? _deleteCommand;

        /// <summary>
        /// Value is an arbitrary payload fixed at construction, while Id, Name and children are
        /// assigned afterwards.
        /// </summary>
        public Node(object? value)
        {
            Value = value;
        }

        public int Id
        {
            get => _id;
            set => _id = value;
        }

        public string? Name
        {
            get => _name;
            // A null is stored as an empty string, keeping the field non-null for the Name.ToLower
            // calls in the filters.
            set => _name = value ?? string.Empty;
        }

        public string Tooltip
        {
            get => _tooltip;
            set => _tooltip = value;
        }

        public object? Value
        {
            get => _value;
            set => _value = value;
        }

        public string Filter
        {
            get => _filter;
            set
            {
                this.RaiseAndSetIfChanged(ref _filter, value);
                // The filter is stored first, so the lambda's Filter reads the new value. Example:
                // filter "par" keeps a child named "LED PAR 64", because both sides are
                // lowercased. Each call builds a fresh collection.
                NodesFiltered = string.IsNullOrEmpty(value) ? new ObservableCollection<Node>(Nodes) : [.. Nodes.Where(node => node.Name.ToLower().Contains(Filter.ToLower()))];
            }
        }

        public Node[] Nodes
        {
            get => _nodes;
            set
            {
                // Setting Nodes raises no notification itself; the rebuild against the current
                // filter makes the change visible through NodesFiltered.
                _nodes = value;
                OnFilterChanged();
            }
        }

        private void OnFilterChanged()
		{
            NodesFiltered = string.IsNullOrEmpty(Filter) ? new ObservableCollection<Node>(Nodes) : [.. Nodes.Where(bar => bar.Name.ToLower().Contains(Filter.ToLower()))];
        }

        public ObservableCollection<Node> NodesFiltered
        {
            get => _nodesFiltered;
            set => this.RaiseAndSetIfChanged(ref _nodesFiltered, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }

        public bool CanBeFavourite
        {
            get => _canBeFavourite;
            set => this.RaiseAndSetIfChanged(ref _canBeFavourite, value);
        }

        public bool IsFavourite
        {
            get => _isFavourite;
            set => this.RaiseAndSetIfChanged(ref _isFavourite, value);
        }

        public ICommand? ConfigureCommand
        {
            get => _configureCommand;
            set => _configureCommand = value;
        }

        public string ConfigureTooltip
        {
            get => _configureTooltip;
            set => _configureTooltip = value;
        }

        public ICommand? EditCommand
        {
            get => _editCommand;
            set => _editCommand = value;
        }

        public ICommand? DeleteCommand
        {
            get => _deleteCommand;
            set => _deleteCommand = value;
        }

        public event EventHandler<FixtureInformationEventArgs?>? GetInformation;

        /// <summary>
        /// Raises GetInformation with this node as sender and passes e on even when it is null;
        /// with no subscribers nothing happens.
        /// </summary>
        public virtual void OnGetInformation(FixtureInformationEventArgs? e)
        {
            GetInformation?.Invoke(this, e);
        }
    }
}
