using StreamJsonRpc;
using Shared.Utility.Json;

namespace Shared.Utility.StreamJsonRpc;

/// <summary>
/// The JSON-RPC formatter of the UI connection and the gateway control channels: System.Text.Json
/// with the contracts' own names.
/// </summary>
public static class JsonRpcFormatter
{
    public static SystemTextJsonFormatter Create() => new() { JsonSerializerOptions = new(Serializer.DefaultJson) };
}
