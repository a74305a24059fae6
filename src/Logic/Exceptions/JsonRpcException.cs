namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A JSON-RPC call that failed with the given error code.
/// </summary>
public class JsonRpcException(string message, int code) : Exception(message)
{
    public int Code { get; } = code;
}
