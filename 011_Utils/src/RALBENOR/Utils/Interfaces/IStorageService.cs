/*
 * Manages show folders on disk: listing names, finding a show's folder, and creating, duplicating
 * and renaming shows. Shows load either as full state with banks, synchronously or asynchronously,
 * or as a lighter outline. They save whole, one bank at a time, or just the masters. There are
 * also repairs run against the storage (recovering interrupted saves, renaming folders that can't
 * be opened), export to a path returning a string, and import of a zip file behind a
 * caller-supplied asynchronous name check.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Utils.Interfaces;

/// <summary>Shows on disk: list, create, load, save, rename, duplicate, export and import.</summary>
public interface IStorageService
{
    void Initialize();

    IEnumerable<string> GetShowNames();

    string ShowFolderFor(string name);

    void CreateShow(string name);

    void DuplicateShow(string showName, string newShowName);

    void RenameShow(string name, string newName);

    ShowWithBanksState LoadShowState(string showName, IRalbenorLogger logger);

    Task<ShowWithBanksState> LoadShowStateAsync(string showName, IRalbenorLogger logger, CancellationToken cancellationToken);

    Task<ShowOutline> LoadShowOutlineAsync(string showName, CancellationToken cancellationToken);

    /// <summary>
    /// Every part after the automations is optional here, whereas SaveShowWithBanks requires each
    /// part plus the bank list.
    /// </summary>
    void SaveShow(Show show, IEnumerable<AutomationMapping>? showAutomations,
        bool? useSharedRigLayout = null, RigLayoutState? rigLayout = null, MastersState? masters = null,
        VisualiserLayout? visualiserLayout = null, IReadOnlyList<PaletteState>? palettes = null);

    void SaveShowWithBanks(Show show, IReadOnlyList<BankState> banks, IEnumerable<AutomationMapping> showAutomations,
        bool useSharedRigLayout, RigLayoutState rigLayout, MastersState masters, VisualiserLayout visualiserLayout,
        IReadOnlyList<PaletteState> palettes);

    void SaveBank(BankState bankState, string showName);

    void SaveShowMasters(string showName, MastersState masters);

    void RecoverInterruptedSaves();

    IReadOnlyList<RenamedFolder> RepairUnopenableFolderNames();

    string ExportShow(string selectedShowName, string path);

    Task<Show> ImportShowAsync(Func<string, Task<bool>> nameCheck, string pathToZip);
}
