namespace RALBENOR.ViewModels
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Prompts the user about unsaved changes when leaving the current show or exporting it.
    /// </summary>
    public interface IUnsavedShowPrompt
    {
        /// <summary>
        /// Returns true when it is fine to go ahead, false when the user stays on the current show.
        /// </summary>
        Task<bool> ConfirmLeavingCurrentShowAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Same contract as leaving: true lets the export go ahead.
        /// </summary>
        Task<bool> ConfirmExportingCurrentShowAsync(CancellationToken cancellationToken);
    }
}
