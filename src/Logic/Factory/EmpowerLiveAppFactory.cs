using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.Logic.Components.Ui;
using Shared.Websocket.Server;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds the live app of a connected UI. A desktop program has one UI instance (Guid.Empty); each
/// web UI gets its own instance id.
/// </summary>
public class EmpowerLiveAppFactory(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb)
{
    public EmpowerLiveApp Create(WebsocketServerConnection ws)
    {
        var liveAppInstance = isWeb ? Guid.NewGuid() : Guid.Empty;
        return new EmpowerLiveApp(statusProvider, new EmpowerRpcService(statusProvider, incomingContractLogic, isWeb, liveAppInstance), liveAppInstance, ws);
    }
}
