/*
 * Asks asynchronously for an exit decision, given a review of the pending edit changes.
 */
using System.Threading.Tasks;
using RALBENOR.Mutations;

namespace RALBENOR.Data.Services;

public interface IExitConfirmationPresenter
{
    Task<EditExitDecision> RequestExitDecisionAsync(EditChangeReview review);
}
