/*
 * Exposes the show manager and the persistence service's combined dirty flag to a view. The
 * persistence service comes from the injected services bundle, and a null show manager is rejected
 * at construction.
 */
using System.Collections.Immutable;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Models;
using RALBENOR.Services;

namespace RALBENOR.ViewModels;

public sealed class ShowChangeViewModel : RalbenorBaseViewModel, IShowChangeViewModel
{
    private readonly IShowPersistenceService _persistenceService;
    private readonly IShowManager _showManager;

    public ShowChangeViewModel(RALBENOR.DependencyInjection.ViewModelServices services, IShowManager showManager) : base(services)
    {
        Guard.IsNotNull(showManager, nameof(showManager));
        _showManager = showManager;
        _persistenceService = services.PersistenceService;
    }

    /// <summary>
    /// Read from the persistence service on each access; this class raises no change notification
    /// when the flag changes.
    /// </summary>
    public bool IsAnyDirty => _persistenceService.IsAnyDirty;

    public IShowManager ShowManager => _showManager;
}
