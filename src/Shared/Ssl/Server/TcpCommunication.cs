/*
 * Wraps an accepted TCP client as an ICommunication; disposing it closes the connection.
 */
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;

namespace Shared.Ssl.Server;

public class TcpCommunication(TcpClient client) : ICommunication
{
    public System.IO.Stream Stream { get; } = client.GetStream();

    public void Dispose() => client.Dispose();
}
