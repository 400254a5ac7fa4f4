namespace RALBENOR.ViewModels.Dialogs
{
    /// <summary>
    /// The checks of the add-ISF-scene dialog, called through this interface so a substitute can
    /// replace them.
    /// </summary>
    public interface IAddIsfSceneDialogViewModel
    {
        bool CanAddScene { get; }

        void Check((string, string) data);

        void CheckSceneName(string name);

        void CheckIsf(string isf);

        RALBENOR.Avalonia.Models.LedMapping.IsfSceneDescription CreateIsfSceneDescription();
    }
}
