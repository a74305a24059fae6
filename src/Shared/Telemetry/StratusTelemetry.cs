using System.Diagnostics;

namespace Shared.Telemetry;

/// <summary>
/// The program's activity source. Activities reach OpenTelemetry once a tracer provider is
/// registered for this source; the start registers none, so they cost nothing.
/// </summary>
public static class StratusTelemetry
{
    public static readonly ActivitySource Source = new("Shared.Client");

    /// <summary>
    /// Runs work in an activity, a child of the current sign-in or session activity.
    /// </summary>
    public static T RunActivityWithCurrentMetadata<T>(string activityName, Func<T> work, ActivityKind kind)
    {
        using var activity = Source.StartActivity(activityName, kind);
        try
        {
            return work();
        }
        catch (Exception e)
        {
            activity?.SetStatus(ActivityStatusCode.Error, e.Message);
            throw;
        }
    }
}
