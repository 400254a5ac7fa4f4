/*
 * Describes a show view model that saves and restores itself as a Show through IMemento.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Store;

namespace RALBENOR.ViewModels.Show;

public interface IShowViewModel : IMemento<RALBENOR.Data.Fixtures.Show>
{
	IReadOnlyList<IFaderViewModel> Faders { get; }
	/// <summary>
	/// Disposables added to the given session CompositeDisposable are all released when it is
	/// disposed.
	/// </summary>
	void AttachAsOpenShow(System.Reactive.Disposables.CompositeDisposable sessionLifetime);
	ObservableCollection<IFixturesLogicalGroupViewModel> Groups { get; set; }
	bool Selected { get; set; }
	string Name { get; set; }
	bool IsStartupShow { get; set; }
	IEnumerable<OutputConfig> OutputSettings { get; }
	IEnumerable<VideoSceneDescriptionStore> VideoScenes { get; set; }
	void AppendOutputSettings(IEnumerable<OutputConfig> outputSettings, ISet<string> knownDeviceIds);
}
