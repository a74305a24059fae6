/*
 * Links one accepted websocket to the status provider over JSON-RPC. Calls from the UI go to the
 * RPC service target, and status provider events go back as notifications. The constructor only
 * builds the connection. Start subscribes the nine handlers and then begins listening. The
 * Disconnected handler removes those same handlers before raising OnDisconnected, so the owner can
 * drop this instance. Sends do not wait and do not throw into the raiser of an event; a failure is
 * only logged at debug level.
 */
using System.Net.WebSockets;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Utility.StreamJsonRpc;
using Shared.Websocket.Server;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// One connected UI: JSON-RPC over its websocket with the RPC service as the local target, and the
/// status provider's events sent to it as notifications until it disconnects. Enums travel as
/// their names.
/// </summary>
public sealed class EmpowerLiveApp : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly Guid _liveAppInstance;
    private readonly JsonRpc _rpc;

    public EmpowerLiveApp(StatusProvider statusProvider, EmpowerRpcService rpcService, Guid liveAppInstance, WebsocketServerConnection ws)
    {
        _statusProvider = statusProvider;
        _liveAppInstance = liveAppInstance;
        var formatter = JsonRpcFormatter.Create();
        formatter.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
        // CreateFromStream performs no handshake, so ws.Stream must already carry an accepted
        // websocket. isServer is true because this end accepted it.
        var socket = WebSocket.CreateFromStream(ws.Stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(30));
        _rpc = new JsonRpc(new WebSocketMessageHandler(socket, formatter));
        // The target must be added before StartListening, which only Start calls.
        _rpc.AddLocalRpcTarget(rpcService);
        // Fires once the connection ends or the JsonRpc is disposed. Dropping the handlers stops
        // the status provider from sending to a dead connection and from holding on to this
        // instance.
        _rpc.Disconnected += (_, _) =>
        {
            Unsubscribe();
            OnDisconnected?.Invoke(this);
        };
    }

    public event Action<EmpowerLiveApp>? OnDisconnected;

    public void Start()
    {
        _statusProvider.OnSendCurrentState += SendCurrentState;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnSendToastNotification += SendToastNotification;
        _statusProvider.OnSendUiNavigation += SendUiNavigation;
        _statusProvider.OnSendOsNotification += SendOsNotification;
        _statusProvider.OnSendSamlLink += SendSamlLink;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendRemoteSession += SendRemoteSession;
        _statusProvider.OnWebStatusUpdated += SendWebStatus;
        _rpc.StartListening();
    }

    /// <summary>
    /// True when the UI answers the ping in time, with a result or an error.
    /// </summary>
    public async Task<bool> PingAsync(int timeoutMilliseconds)
    {
        using var timeout = new CancellationTokenSource(timeoutMilliseconds);
        try
        {
            // Any reply counts. A RemoteInvocationException means the UI answered with an error,
            // so it falls through to true.
            await _rpc.InvokeWithCancellationAsync(UiNotifications.Ping, cancellationToken: timeout.Token).ConfigureAwait(false);
        }
        catch (RemoteInvocationException)
        {
        }
        catch (Exception e) when (e is OperationCanceledException or ConnectionLostException or ObjectDisposedException)
        {
            // A timeout, a lost connection and a disposed JsonRpc all mean no answer.
            return false;
        }

        return true;
    }

    public void Dispose()
    {
        _rpc.Dispose();
    }

    private void Unsubscribe()
    {
        _statusProvider.OnSendCurrentState -= SendCurrentState;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnSendToastNotification -= SendToastNotification;
        _statusProvider.OnSendUiNavigation -= SendUiNavigation;
        _statusProvider.OnSendOsNotification -= SendOsNotification;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendRemoteSession -= SendRemoteSession;
        _statusProvider.OnWebStatusUpdated -= SendWebStatus;
    }

    private void SendCurrentState() => Notify(UiNotifications.SendCurrentState, CurrentStateContract.From(_statusProvider));

    private void SendStoredSettings(string secureStorageBlob) => Notify(UiNotifications.SendStoredSettings, secureStorageBlob);

    private void SendToastNotification(bool success, ToastNotificationType type) => Notify(UiNotifications.SendToastNotification, success, type);

    private void SendUiNavigation(UiNavigationType type) => Notify(UiNotifications.SendUiNavigation, type);

    private void SendOsNotification(OsNotificationType type) => Notify(UiNotifications.SendOsNotification, type);

    private void SendWeblink(string url) => Notify(UiNotifications.SendWeblink, url);

    /// <summary>
    /// Reads the web status at send time instead of taking it from the event.
    /// </summary>
    private void SendWebStatus() => Notify(UiNotifications.SendWebStatus, _statusProvider.SessionDetailsHandler.WebStatus);

    private void SendSamlLink(string url, Guid? instance) => NotifyInstance(instance, UiNotifications.SendSamlLink, url);

    private void SendRemoteSession(RemoteSessionLaunchInfo info, Guid? instance) => NotifyInstance(instance, UiNotifications.SendRemoteSession, info);

    /// <summary>
    /// What is meant for another UI instance is left to that one.
    /// </summary>
    private void NotifyInstance(Guid? instance, string method, object argument)
    {
        // A null instance reaches this UI whatever its id; a set instance reaches only the UI
        // created with that id.
        if (instance == null || instance == _liveAppInstance)
        {
            Notify(method, argument);
        }
    }

    /// <summary>
    /// async void lets event handlers return without waiting for the send. The catch keeps a failed
    /// send from escaping as an unhandled exception.
    /// </summary>
    private async void Notify(string method, params object?[] arguments)
    {
        try
        {
            await _rpc.NotifyAsync(method, arguments).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Debug($"{method} was not sent to the UI: {e.Message}");
        }
    }
}
