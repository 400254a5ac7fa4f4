/*
 * Sends at most one crash report per instance. The first ReportOnce call atomically claims the
 * flag, leaves a breadcrumb and captures a Sentry message; every later call returns false.
 */
using Sentry;

internal sealed class CrashReporter
{
	private int _reported;

	public bool ReportOnce(string component, int attempts, int limit)
	{
		if (Interlocked.Exchange(ref _reported, 1) != 0)
		{
			return false;
		}

		RALBENOR.Utils.Analytics.Breadcrumbs.Drop("", "", $"{component}{attempts}{limit}");

		SentrySdk.CaptureMessage(
			$"{limit}",
			scope =>
			{
				scope.Level = SentryLevel.Error;
				scope.SetTag("", component);
				scope.SetTag("", $"{attempts}");
				scope.SetTag("", $"{limit}");
			},
			SentryLevel.Info);

		return true;
	}
}
