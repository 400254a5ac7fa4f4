/*
 * Declares the show service: it holds the list of shows and the one currently loaded, and it adds,
 * deletes, duplicates, renames, imports and selects shows by name. WhenIdle gives callers a task
 * to wait on before acting, and the app-closing flag lets work check for shutdown.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.Utils.Interfaces;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Models;

public interface IShowManager : IService, IDisposable, INotifyPropertyChanged, IShowSessionHost
{
    ReadOnlyObservableCollection<IShowViewModel> Shows { get; }

    /// <summary>
    /// Nullable, so callers must handle the case where no show is loaded.
    /// </summary>
    IShowViewModel? LoadedShow { get; }

    /// <summary>
    /// When <paramref name="preloaded"/> is non-null, this already-fetched show state is applied instead of being fetched.
    /// </summary>
    void Load(IShowViewModel show, ShowWithBanksState? preloaded = null);

    Task WhenIdle();

    Task AddAsync(string name);

    Task DeleteAsync(string name);

    void OnAppClosing();

    bool IsAppClosing { get; }

    Task DuplicateAsync(string show, string name);

    Task RenameAsync(string name, string newName);

    void Select(string name, ShowWithBanksState? preloaded = null);

    Task ImportAsync(string pathToZip, CancellationToken cancellationToken);

    /// <summary>
    /// renaming is optional and null by default, which is how a check for a new name is told apart
    /// from a check during a rename.
    /// </summary>
    bool IsValidShowName(string name, string? renaming = null);

    Task<ShowOutline> GetShowOutlineAsync(IShowViewModel show, CancellationToken cancellationToken);

    Task ShowImportShowErrorAsync(string message, CancellationToken cancellationToken);

    IShowViewModel CreateShow(string name);
}
