namespace Shared.Client.App;

/// <summary>
/// How long a signed-in session shows Connecting while its sites come up.
/// </summary>
public record TimeoutSettings
{
    public TimeSpan ConnectingStatusTimeout { get; init; } = TimeSpan.FromSeconds(30);
}
