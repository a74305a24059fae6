namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Failover to the next collective has started, so the current login attempt stops.
/// </summary>
public class CollectiveFailoverPendingException : Exception;
