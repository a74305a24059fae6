namespace Shared.Base.Exceptions;

/// <summary>
/// A request to a peer failed for a reason that has no exception of its own.
/// </summary>
public class OperationFailedException(string message, Exception innerException) : Exception(message, innerException);
