/*
 * Describes a show-scoped view model for one program that saves and restores itself as a
 * ProgramState through IMemento. It raises property-change notifications and is disposable.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Windows.Input;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;

namespace RALBENOR.ViewModels.Show;

[ShowScoped]
public interface IProgramViewModel : IMemento<ProgramState>, INotifyPropertyChanged, IDisposable
{
	Guid Id { get; }
	double FadeIn { get; set; }
	IOscillationManagerViewModel GroupManager { get; }
	bool Selected { get; set; }
	bool IsRenaming { get; set; }
	bool IsMidiLearnTarget { get; set; }
	string[] LinkedValues { get; set; }
	string Name { get; set; }
	int Order { get; set; }
	IEnumerable<FaderState> States { get; }
	/// <summary>
	/// This predicate takes a candidate string and returns whether it is accepted.
	/// </summary>
	Func<string, bool> ValidationFunc { get; set; }
	IShowViewModel ParentShow { get; }
	IBankViewModel ParentBank { get; }
	RALBENOR.Data.ViewModels.MidiDisplayInfo Midi { get; }
	IEnumerable<CanvasState> CanvasStates { get; }

	void UpdateCanvasStates(IEnumerable<CanvasState> canvasStates);
	/// <summary>
	/// The map is immutable, so the snapshot passed in cannot change while it is being read.
	/// </summary>
	void UpdateVirtualDimmerValues(ImmutableDictionary<Guid, byte> values);
	ICommand RenameCommand { get; }
}
