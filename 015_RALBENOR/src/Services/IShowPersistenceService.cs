using System;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive;

namespace RALBENOR.Services
{
    /// <summary>
    /// Unified persistence service coordinating all show domain saves.
    /// Each show domain (settings, LED mapping, etc.) tracks its own dirty flag;
    /// this service queries whether any are dirty and saves all at once.
    /// Note: DMX patch (Universes) is saved synchronously on its own and does not
    /// participate in this flow.
    /// </summary>
    public interface IShowPersistenceService
    {
        /// <summary>Whether any show domain has unsaved changes.</summary>
        bool IsAnyDirty { get; }

        /// <summary>Fires when dirty state changes (for title bar updates).</summary>
        IObservable<Unit> IsAnyDirtyChanged { get; }

        /// <summary>Fires after the show has been persisted.</summary>
        IObservable<Unit> Persisted { get; }

        /// <summary>
        /// Saves every dirty show domain at once. DMX patch (Universes) is saved on its own and is
        /// not part of this.
        /// </summary>
        Task SaveAsync(CancellationToken ct = default);
    }
}
