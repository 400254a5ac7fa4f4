/*
 * Describes a show-scoped, change-notifying view model for one oscillator, keyed by a Guid. It
 * holds waveform settings and a set of faders referenced by id.
 */
using System.ComponentModel;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;

namespace RALBENOR.ViewModels.Show;

[ShowScoped]
public interface IOscillatorViewModel : INotifyPropertyChanged
{
	Guid OscillatorId { get; }
	double Amount { get; set; }
	double Chase { get; set; }
	System.Collections.ObjectModel.ObservableCollection<Guid> FadersIds { get; }
	OscillationFunc Func { get; set; }
	bool IsEmpty { get; }
	bool IsRunning { get; set; }
	bool IsSelected { get; set; }
	string Name { get; set; }
	double Phase { get; set; }
	double Shape { get; set; }
	double Speed { get; set; }
	string BaseName { get; set; }
	/// <summary>
	/// Dispose is declared here directly because the interface does not extend IDisposable, so a
	/// using statement needs the concrete type.
	/// </summary>
	void Dispose();
	void LoadFaders(IEnumerable<IFaderViewModel> faders);
	void RemoveFaders(IEnumerable<Guid> fadersIds);
	void UnloadFaders(bool resetValues = true);
	void AddFader(IFaderViewModel fader);
	void AddFaders(IEnumerable<IFaderViewModel> faders);
	void RemoveFader(IFaderViewModel fader);
	void RemoveFaders(IEnumerable<IFaderViewModel> faders);
	void UpdateName();
	IEnumerable<IFaderViewModel> GetFaders();
}
