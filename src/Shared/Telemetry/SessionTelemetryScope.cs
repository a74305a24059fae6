namespace Shared.Telemetry;

/// <summary>
/// The telemetry of one profile's session: its sign-ins and sign-outs.
/// </summary>
public class SessionTelemetryScope : IAsyncDisposable
{
    public SigninTelemetryScope Signin { get; } = new();

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
