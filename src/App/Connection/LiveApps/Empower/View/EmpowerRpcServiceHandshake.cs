using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// Base of the UI's RPC target: every public method of a subclass is a JSON-RPC method.
/// </summary>
public abstract class EmpowerRpcServiceHandshake(StatusProvider statusProvider)
{
    protected StatusProvider StatusProvider { get; } = statusProvider;
}
