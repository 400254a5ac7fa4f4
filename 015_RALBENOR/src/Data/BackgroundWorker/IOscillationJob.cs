/*
 * A job that also carries a settable oscillation manager view model.
 */
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.BackgroundWorker;

public interface IOscillationJob : IJob
{
    IOscillationManagerViewModel OscillationManager { get; set; }
}
