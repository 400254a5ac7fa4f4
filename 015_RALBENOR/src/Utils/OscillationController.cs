using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Timers;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils
{
	public sealed class OscillationController : RalbenorTimerBackgroundWorker, IOscillationController
	{
		/// <summary>
		/// Gets or sets a value that represents current oscillation manager view model
		/// </summary>
		public IOscillationManagerViewModel? OscillationManager	{ get; set; }

		/// <inheritdoc/>
		public OscillationController(ITimingProvider timingProvider, IRalbenorLogger logger) : base(timingProvider, logger, nameof(OscillationController)) { }

		/// <inheritdoc/>
		public override void WorkStep()
		{
			// Read once into a local so a concurrent reset to null between the check and the call
			// cannot throw.
			IOscillationManagerViewModel? manager = OscillationManager;
			if (manager is null)
			{
				return;
			}
			manager.Oscillate();
		}
	}
}
