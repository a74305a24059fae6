namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A gateway asks for the token of that id to be renewed within TimeLeft seconds.
/// </summary>
public class TokenRenewal(string? tokenId, int timeLeft)
{
    public string? TokenId { get; } = tokenId;

    public int TimeLeft { get; } = timeLeft;
}

/// <summary>
/// A gateway revokes the token of that id in TimeLeft seconds.
/// </summary>
public class TokenRevocation(string? tokenId, string? reason, int timeLeft)
{
    public string? TokenId { get; } = tokenId;

    public string? Reason { get; } = reason;

    public int TimeLeft { get; } = timeLeft;
}

/// <summary>
/// A gateway dropped the client's session.
/// </summary>
public class SessionRemoved(string? reason)
{
    public string? Reason { get; } = reason;
}
