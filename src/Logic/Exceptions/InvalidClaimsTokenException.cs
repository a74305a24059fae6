namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A claims token from the controller cannot be parsed or used.
/// </summary>
public class InvalidClaimsTokenException(string message, Exception innerException) : Exception(message, innerException);
