using System.Runtime.CompilerServices;
using Avalonia.Collections;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;

namespace RALBENOR.Avalonia.Utils;

/// <summary>
/// Shared helpers for DMX addressing, fader selection and fixture creation.
/// </summary>
public interface IAssistant
{
	/// <summary>
	/// Executes function waiting for all tasks to complete and the logging exceptions in the log.
	/// </summary>
	/// <param name="task">The task.</param>
	void ExecuteTask(Func<Task> task);

	/// <summary>
	/// Executes function waiting for all tasks to complete and the logging exceptions in the log.
	/// </summary>
	/// <param name="task">The task.</param>
	void ExecuteTask(Task task);

	string CustomFixtureShareFileExtension { get; }

	void UpdateUiRenderingFps(IAppSettings appSettings);

	string GetDeviceName(IOutputConfig config);

	/// <summary>
	/// Two converters exist: this one takes an explicit universe number, the next one derives it
	/// from the address alone.
	/// </summary>
	int GetAddressInTheUniverse(int absoluteDmxAddress, int universeNumber);

	int GetAddressInUniverse(int address);

	int GetUniverseNumber(int address);

	int GetLastAbsoluteAddressInUniverse(int universeNumber);

	IEnumerable<IFaderViewModel> SelectFadersToSetValue(IEnumerable<IFaderViewModel> faders);

	/// <summary>
	/// Inverse of the pair GetUniverseNumber and GetAddressInUniverse.
	/// </summary>
	int GetAbsoluteDmxAddress(int universeNumber, int addressInUniverse);

	FixturePresenter CreateFixture(IEnumerable<DmxAddressMappingViewModel> mappings, IRalbenorDataConverter ralbenorDataConverter, ILocalizationViewModel localization);

	/// <summary>
	/// Builds a fixture from raw faders placed at the given DMX address.
	/// </summary>
	FixturePresenter CreateFixture(List<IFaderViewModel> faders, DmxAddress dmxAddress, IRalbenorDataConverter ralbenorDataConverter, ILocalizationViewModel localization);

	/// <summary>
	/// newGuid decides whether the copy gets a fresh identity or keeps the source's.
	/// </summary>
	FixturePresenter CreateFixture(FixturePresenter fixture, ILocalizationViewModel localization, IRalbenorDataConverter ralbenorDataConverter, bool newGuid);
	
	FixturePresenter CreateFixture(ILocalizationViewModel localization, IRalbenorDataConverter ralbenorDataConverter);
}
