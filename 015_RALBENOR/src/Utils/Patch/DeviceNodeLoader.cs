/*
 * Builds patch nodes from the devices page's current device list, one per device. Each node takes
 * its name, tooltip and selection state from the device, gets a configure command only when the
 * device's output is configurable, and keeps its Active flag in step with the device's connection
 * state.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Models.Devices;
using RALBENOR.ViewModels;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils.Patch
{
	public sealed class DeviceNodeLoader : INodesLoader
	{
		private readonly IDevicesPageViewModel devicesPageViewModel;

		public DeviceNodeLoader(IDevicesPageViewModel devicesPageViewModel)
		{
			Guard.IsNotNull(devicesPageViewModel);
			this.devicesPageViewModel = devicesPageViewModel;
		}

		/// <inheritdoc/>
		public Task<IEnumerable<Node>> GetNodesAsync(CancellationToken cancellationToken)
		{
			// ToArray runs CreateNode for every device during this call, so the result is a fixed
			// snapshot and enumerating it again does not create new nodes or subscriptions.
			return Task.FromResult((IEnumerable<Node>)(from x in devicesPageViewModel.Devices
			select CreateNode(x)).ToArray());
		}

		public Node CreateNode(IDeviceListItemViewModel device)
		{
			Guard.IsNotNull(device, "Input object from DeviceNodeLoader");
			System.Windows.Input.ICommand? configureCommand = (device.OutputConfig.IsConfigurable ? devicesPageViewModel.ConfigureDeviceCommand : null);
			Node node = new Node(device)
			{
				Name = device.ConfigWrapper.DeviceNameWithAddress,
				Tooltip = device.OutputConfig.Address,
				ConfigureCommand = configureCommand
			};
			node.IsSelected = device.Selected;
			// WhenAnyValue emits the current IsConnected value on subscription, so Active is set
			// straight away and then follows every later change.
			device.OutputConfig.WhenAnyValue((OutputConfig x) => x.IsConnected).Subscribe(delegate (bool x)
			{
				node.Active = x;
			});
			return node;
		}
	}
}
