using RALBENOR.Avalonia.Models.LedMapping;

namespace RALBENOR.Utils.LedMapping;

/// <summary>
/// What the add-ISF-scene dialog asks of the LED mapping page: the scene it was opened with (none
/// for a new scene), the duplicate-name check and the add itself.
/// </summary>
public interface IAddIsfSceneAssistant
{
	IsfSceneDescription SelectedScene { get; }

	void AddIsfScene(IsfSceneDescription isfSceneDescription);

	bool CheckSceneExists(string name);
}
