/*
 * Accepts TCP connections on a port and turns each one into a live app session. Every new
 * connection is handled on the thread pool: it is wrapped in a WebSocket server connection and
 * started with the UI auth token, then given to LiveAppHandler. The raw connection is disposed
 * when the WebSocket start fails or no live app is created. A shutdown raised by the handler is
 * passed on as OnShutdown.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Extensions;
using Shared.Ssl.Server;
using Shared.Websocket.Server;

namespace Shared.Client.Service;

public class TcpServiceListener : IServiceListener
{
    private readonly TcpSocketListener _tcpListener;

    private readonly LiveAppHandler _liveAppHandler;

    private readonly string? _uiAuthToken;

    public event Action? OnShutdown;

    public TcpServiceListener(
        EmpowerLiveAppFactory empowerLiveAppFactory,
        int port,
        bool quitOnConnectionLost,
        string? uiAuthToken = null)
    {
        // The lambda reads OnShutdown when it fires, so subscribers added after construction are
        // still reached.
        _liveAppHandler = new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost, () => OnShutdown?.Invoke());
        _tcpListener = new TcpSocketListener(port, "Service", quitOnConnectionLost);
        _tcpListener.OnConnectionOpen += Listener_OnConnectionOpen;
        _uiAuthToken = uiAuthToken;
    }

    /// <summary>
    /// The listener is disposed before the live apps, so no new connection is accepted while
    /// existing ones are torn down; killConnections is passed through.
    /// </summary>
    public void Dispose(bool killConnections)
    {
        _tcpListener.Dispose();
        _liveAppHandler.Dispose(killConnections);
    }

    public void Dispose()
    {
        Dispose(true);
    }

    public void Start()
    {
        _tcpListener.Start();
    }

    public Task<bool> PingAsync(int timeoutMilliseconds)
    {
        return _liveAppHandler.PingAsync(timeoutMilliseconds);
    }

    private void Listener_OnConnectionOpen(ICommunication octetCommunication)
    {
        // Runs the WebSocket start on the thread pool rather than inside the connection-open
        // handler.
        Task.Run(() =>
        {
            // Wrap the connection in a WebSocket frame layer before handing
            // it off to the live app handler.
            var ws = new WebsocketServerConnection(octetCommunication, "Service Listener");
            if (!ws.Start(_uiAuthToken))
            {
                octetCommunication.Dispose();
                return;
            }
            if (_liveAppHandler.CreateLiveApp(ws) == null)
                octetCommunication.Dispose();
        });
    }
}
