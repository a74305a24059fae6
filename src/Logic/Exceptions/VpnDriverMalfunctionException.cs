namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The VPN device cannot work; the session signs out with this message.
/// </summary>
public class VpnDriverMalfunctionException(string message) : Exception(message);
