using RALBENOR.Data.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using RALBENOR.Models;
using RALBENOR.Models.Universe;
using OxyPlot;

namespace RALBENOR.ViewModels;

public interface IArtNetDmxReceivePageViewModel
{
    /// <summary>Fills the complete selected universe with a chosen DMX value.</summary>
    ICommand FillUniverseCommand { get; }
    /// <summary>Clears selected universe nodes</summary>
    ICommand ClearNodesCommand { get; }
    /// <summary>Sets the line width of the history plot to the selected number of seconds</summary>
    ICommand SetHistoryPlotWindowFromSecondsCommand { get; }
    /// <summary>Sets the color for the selected universe channels and clears the history</summary>
    ICommand ChangeColorForSelectedUniverseChannelsCommand { get; }
    /// <summary>Removes the history plot from the selected channels and removes it from the selected channels list</summary>
    ICommand CleanSelectedUniverseChannelsCommand { get; }
    /// <summary>time span for history plot</summary>
    TimeSpan HistoryPlotWindow { get; set; }

    /// <summary>
    /// Number of samples kept for each channel history.
    /// </summary>
    uint HistorySize { get; set; }

    /// <summary>
    /// Art-Net address parts of the selected universe.
    /// </summary>
    byte Net { get; }
    ObservableCollection<SelectableItem<NodeDescription>> Nodes { get; }
    SelectableItem<NodeDescription> NodeSelected { get; set; }
    /// <summary>
    /// When the last packet arrived.
    /// </summary>
    DateTimeOffset ReceivedAt { get; }

    /// <summary>IEnumerable of universe channels history data points used for plotting</summary>
    IEnumerable<KeyValuePair<UniverseChannel, IEnumerable<DataPoint>>> UniverseChannelHistoryValues { get; }

    /// <summary>Selected universe input device description</summary>
    IUniverseInputDeviceDescription SelectedUniverseInputDeviceDescription { get; set; }

    /// <summary>
    /// Channels whose history is plotted.
    /// </summary>
    ObservableCollection<UniverseChannel> SelectedUniverseChannels { get; }

    UniverseChannel SelectedUniverseChannel { get; }

    byte Subnet { get; }

    /// <summary>
    /// Channel values of the selected universe.
    /// </summary>
    UniverseViewModel Universe { get; }

    /// <summary>list of universe input device descriptions</summary>
    ReadOnlyObservableCollection<IUniverseInputDeviceDescription> UniverseInputDeviceDescriptions { get; }
    byte UniverseNumber { get; }
    /// <summary>
    /// Rate at which updates for the selected universe are received.
    /// </summary>
    double UniverseUpdateSpeedHz { get; }

    /// <summary>
    /// Declared here, not through IDisposable, so callers dispose it directly.
    /// </summary>
    void Dispose();
}
