/*
 * Wraps each sign-in step in an Activity from StratusTelemetry.Source, so that a failure marks the
 * span as an error. WithResult turns void actions into bool-returning ones, so every run goes
 * through the one generic RunAsync. The Complete methods emit a span that starts and ends at once,
 * carrying only tags or an error status.
 */
using System.Diagnostics;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Telemetry;

public enum SigninControllerPhase
{
    Initialize,
    Authentication,
    Authorize,
    VpnCertificate
}

public enum SigninResult
{
    Success
}

/// <summary>
/// Spans of one sign-in attempt against the controller. Exceptions pass through unchanged.
/// </summary>
public class SigninTelemetryScope
{
    public Task RunControllerPhaseAsync(SigninControllerPhase phase, Func<Task> action, Func<Exception, bool>? isExpectedException = null)
    {
        return RunControllerPhaseAsync(phase, WithResult(action), isExpectedException);
    }

    public Task<T> RunControllerPhaseAsync<T>(SigninControllerPhase phase, Func<Task<T>> action, Func<Exception, bool>? isExpectedException = null)
    {
        // The span name uses the lowercased phase, so VpnCertificate gives
        // "signin.controller.vpncertificate".
        return RunAsync("signin.controller." + phase.ToString().ToLowerInvariant(), action, isExpectedException);
    }

    public Task RunControllerMfaChallengeAsync(Func<Task> action)
    {
        return RunControllerMfaChallengeAsync(WithResult(action));
    }

    public Task<T> RunControllerMfaChallengeAsync<T>(Func<Task<T>> action)
    {
        return RunAsync("signin.controller.mfa_challenge", action, null);
    }

    public void CompleteControllerMfa(SigninResult result, Exception? exception)
    {
        using var activity = StratusTelemetry.Source.StartActivity("signin.controller.mfa");
        activity?.SetTag("result", result.ToString());
        if (exception != null)
        {
            activity?.SetStatus(ActivityStatusCode.Error, exception.Message);
        }
    }

    /// <summary>
    /// Ends the sign-in once the session shows the status it reached.
    /// </summary>
    public void CompleteSigninForConnectionStatus(ConnectionStatus status)
    {
        using var activity = StratusTelemetry.Source.StartActivity("signin.complete");
        activity?.SetTag("status", status.ToString());
    }

    public Task RunSignoutAsync(Func<Task> action)
    {
        return RunAsync("signout", WithResult(action), null);
    }

    private static Func<Task<bool>> WithResult(Func<Task> action) => async () =>
    {
        await action().ConfigureAwait(false);
        return true;
    };

    private static async Task<T> RunAsync<T>(string name, Func<Task<T>> action, Func<Exception, bool>? isExpectedException)
    {
        // StartActivity returns null when nothing listens to the source, which is why the calls
        // below are null-conditional.
        using var activity = StratusTelemetry.Source.StartActivity(name);
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (Exception e) when (isExpectedException?.Invoke(e) != true)
        {
            // The filter decides the span status. With no predicate, or one that returns false,
            // the span is marked as an error. A predicate that returns true lets the exception
            // pass uncaught and leaves the status unset. In every case the exception reaches the
            // caller unchanged.
            activity?.SetStatus(ActivityStatusCode.Error, e.Message);
            throw;
        }
    }
}
