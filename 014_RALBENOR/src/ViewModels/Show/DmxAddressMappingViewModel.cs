/*
 * Holds the bindable state of one DMX address entry (flags, address values, mapped fixture and
 * display brush), with [Reactive] fields becoming change-notifying properties, and forwards
 * information and selection requests to event subscribers.
 */
using Avalonia.Media;
using DynamicData;
using DynamicData.Binding;
using RALBENOR.Data.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using Serilog;

namespace RALBENOR.ViewModels.Show
{
	public sealed partial class DmxAddressMappingViewModel : ReactiveObject
	{
		/// <summary>
		/// -1 marks an entry with no assigned id, and Clear sets it back to this value.
		/// </summary>
		private int _id = -1;
		public int Id { get => _id; set => _id = value; }

		[Reactive]
		private bool _isFirst = false;

		[Reactive]
		private bool _isLast = false;

		[Reactive]
		private bool _isPreview = false;

		[Reactive]
		private bool _isSelected = false;

		[Reactive]
		private bool _hasError = false;

		[Reactive]
		private bool _isUsing = false;

		private object? _parent;
		public object? Parent { get => _parent; set => _parent = value; }

		[Reactive]
		private int _address;

		[Reactive]
		private int _addressInUniverse;

		[Reactive]
		private string _addressWithUniverse = string.Empty;

		[Reactive]
		private string _friendlyName = string.Empty;

		[Reactive]
		private Guid? _mappedFixtureId;

		[Reactive]
		private IBrush _brush = Brushes.Transparent;

		private object? _mappedFixture;
		public object? MappedFixture { get => _mappedFixture; set => _mappedFixture = value; }

		/// <summary>
		/// Returns the entry to its unmapped, unselected state. Address, AddressInUniverse,
		/// AddressWithUniverse, HasError and Parent are left unchanged, so the entry keeps its
		/// address.
		/// </summary>
		public void Clear()
		{
			Id = -1;
			IsFirst = false;
			IsLast = false;
			IsPreview = false;
			IsUsing = false;

			FriendlyName = string.Empty;
			MappedFixtureId = null;
			MappedFixture = null;
			IsSelected = false;
			Brush = Brushes.Transparent;
		}

		public event EventHandler<FixtureInformationEventArgs>? GetInformation;

		/// <summary>
		/// Raises GetInformation with this entry as sender; with no subscribers the call does
		/// nothing.
		/// </summary>
		public void OnGetInformation(FixtureInformationEventArgs e) => GetInformation?.Invoke(this, e);

		public event EventHandler<FixtureSelectionEventArgs>? SelectEvent;

		/// <summary>
		/// Same null-safe raise for SelectEvent.
		/// </summary>
		public void OnSelectEvent(FixtureSelectionEventArgs fixtureSelectionEventArgs) => SelectEvent?.Invoke(this, fixtureSelectionEventArgs);
	}
}
