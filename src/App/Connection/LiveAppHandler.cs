using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Websocket.Server;

namespace Shared.Client.App.Connection;

/// <summary>
/// Keeps the connected UIs. With quitOnConnectionLost the program ends when a UI goes away.
/// </summary>
public class LiveAppHandler(EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, Action onShutdown)
{
    private readonly List<EmpowerLiveApp> _liveApps = [];

    public EmpowerLiveApp CreateLiveApp(WebsocketServerConnection ws)
    {
        var liveApp = empowerLiveAppFactory.Create(ws);
        lock (_liveApps)
        {
            _liveApps.Add(liveApp);
        }

        liveApp.OnDisconnected += HandleDisconnected;
        liveApp.Start();
        return liveApp;
    }

    /// <summary>
    /// Without killConnections the UIs stay connected.
    /// </summary>
    public void Dispose(bool killConnections)
    {
        if (killConnections)
        {
            LiveApps().ForEach(liveApp => liveApp.Dispose());
        }
    }

    /// <summary>
    /// True when one UI answers in time.
    /// </summary>
    public async Task<bool> PingAsync(int timeoutMilliseconds)
    {
        return (await Task.WhenAll(LiveApps().Select(liveApp => liveApp.PingAsync(timeoutMilliseconds))).ConfigureAwait(false)).Contains(true);
    }

    private List<EmpowerLiveApp> LiveApps()
    {
        lock (_liveApps)
        {
            return [.. _liveApps];
        }
    }

    private void HandleDisconnected(EmpowerLiveApp liveApp)
    {
        lock (_liveApps)
        {
            _liveApps.Remove(liveApp);
        }

        if (quitOnConnectionLost)
        {
            onShutdown();
        }
    }
}
