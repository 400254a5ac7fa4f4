/*
 * Exposes the app version string and a call that updates the edition banner.
 */
namespace RALBENOR.ViewModels;

public interface IAboutControlViewModel
{
	string AppVersion { get; }

	void UpdateShowPelladexEditionBanner();
}
