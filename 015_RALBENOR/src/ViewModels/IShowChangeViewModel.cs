/*
 * Exposes the show manager together with a flag for unsaved changes.
 */
namespace RALBENOR.ViewModels
{
    using RALBENOR.Models;

    public interface IShowChangeViewModel
    {
        IShowManager ShowManager { get; }

        bool IsAnyDirty { get; }
    }
}
