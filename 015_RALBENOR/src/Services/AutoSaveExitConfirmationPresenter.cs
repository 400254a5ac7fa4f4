using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using System.Linq;
using System.Threading.Tasks;

namespace RALBENOR.Services;

/// <summary>
/// Batch mode auto-saves on every edit, so the on-screen values are already
/// committed. The presenter therefore keeps the changes of every touched
/// program rather than offering a roll-back.
/// </summary>
public sealed class AutoSaveExitConfirmationPresenter : IExitConfirmationPresenter
{
    public Task<EditExitDecision> RequestExitDecisionAsync(EditChangeReview review)
    {
        // Every touched program is kept whole, with the second argument null. If ChangeSelection
        // has value equality, Distinct leaves one entry per program.
        var selections = review.Changes
            .Select(static c => new ChangeSelection(c.ProgramId, null))
            .Distinct()
            .ToList();

        // Completes at once with no UI, because the changes are already saved.
        return Task.FromResult(new EditExitDecision(ExitAction.Save, selections));
    }
}
