/*
 * Listens on loopback and runs an accept loop in the background. For each client the loop raises
 * OnConnectionOpen synchronously on itself. Dispose stops the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Ssl.Server;

/// <summary>
/// Accepts TCP connections on 127.0.0.1 and hands each one on as an ICommunication.
/// </summary>
public class TcpSocketListener(int port, string name, bool quitOnConnectionLost) : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, port);

    public event Action<ICommunication>? OnConnectionOpen;

    /// <summary>
    /// Read this after Start to learn which port the OS picked when 0 was given.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        Log.Info($"{name} listener on {_listener.LocalEndpoint} (quit on connection lost: {quitOnConnectionLost}).");
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                OnConnectionOpen?.Invoke(new TcpCommunication(client));
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            // Stopping the listener makes the pending accept throw one of these exceptions, so
            // disposal ends the loop quietly.
            Log.Debug($"{name} listener stopped: {e.Message}");
        }
    }

    public void Dispose() => _listener.Stop();
}
