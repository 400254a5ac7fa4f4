using System;
using System.Collections.Generic;
using RALBENOR.Utils.Analytics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using Sentry;

internal sealed class SentryLogger : BaseRalbenorLogger
{
    public SentryLogger(IAppSettings appSettings)
    {
        // Settings are only checked for null, not kept.
        ArgumentNullException.ThrowIfNull(appSettings);
    }

    public override void LogException(Exception ex)
    {
        // Add recent breadcrumb trail from static breadcrumb storage
        // This ensures actionable context even without structured logger changes
        AddBreadcrumbsFromStatic();
        // Breadcrumbs are copied before capture so they are attached to this event.
        SentrySdk.CaptureException(ex);
    }

    /// <summary>
    /// Forwards breadcrumbs from the static Breadcrumbs class to the Sentry SDK scope.
    /// This bridge ensures actionable breadcrumb trail context in Sentry reports
    /// even when the structured RALBENOR logger doesn't directly call SentrySdk.AddBreadcrumb.
    /// </summary>
    private static void AddBreadcrumbsFromStatic()
    {
        try
        {
            // At most the 20 most recent entries are forwarded on each report; repeated reports
            // can add the same entries again.
            IReadOnlyList<BreadcrumbEntry> recent = Breadcrumbs.GetLast(20);
            foreach (BreadcrumbEntry breadcrumb in recent)
            {
                SentrySdk.AddBreadcrumb(
                    message: breadcrumb.Operation,
                    category: "ralbenor." + breadcrumb.Category.ToLowerInvariant(),
                    data: string.IsNullOrEmpty(breadcrumb.Detail) ? null : new Dictionary<string, string> { ["detail"] = breadcrumb.Detail });
            }
        }
        catch (Exception)
        {
            // Defensive: if SDK or static breadcrumbs are unavailable, skip gracefully
        }
    }

    public override void LogInfo(string message) => SentrySdk.AddBreadcrumb(message, "ralbenor.log");

    public override void LogInfo(string message, IDictionary<string, string> data) => SentrySdk.AddBreadcrumb(message, "ralbenor.log", null, data);

    public override void LogDiagnostic(string eventCategory, string message, IDictionary<string, object> context, params string[] fingerprints)
    {
        AddBreadcrumbsFromStatic();
        SentrySdk.CaptureMessage(message, scope =>
        {
            scope.Level = SentryLevel.Warning;
            scope.SetTag("event.category", eventCategory);

            if (context is not null)
            {
                scope.Contexts["ralbenor"] = context;
            }

            // An empty array leaves the default grouping in place.
            if (fingerprints.Length > 0)
            {
                scope.Fingerprint = fingerprints;
            }
        });
    }
}
