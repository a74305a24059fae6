namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The gateway wants a new claims token in place of the one of that id.
/// </summary>
public class NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId)
    : TokenException(message, innerException, tokenId);

/// <summary>
/// The gateway wants a new entitlement token in place of the one of that id.
/// </summary>
public class NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId)
    : TokenException(message, innerException, tokenId);

/// <summary>
/// The gateway does not know the session, so the client has to log in again.
/// </summary>
public class SessionNotFoundException(string message, Exception innerException) : Exception(message, innerException);

/// <summary>
/// The gateway refused the device claims.
/// </summary>
public class InvalidDeviceClaimsException(string message, Exception innerException) : Exception(message, innerException);
