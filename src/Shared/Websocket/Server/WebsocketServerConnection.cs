using System.Security.Cryptography;
using System.Text;
using System.Web;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Websocket.Server;

/// <summary>
/// The server side of the websocket upgrade over a raw connection. The UI sends its auth token as
/// the query parameter "token" of the upgrade request.
/// </summary>
public class WebsocketServerConnection(ICommunication octetCommunication, string name)
{
    private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    public System.IO.Stream Stream => octetCommunication.Stream;

    public bool Start(string? uiAuthToken)
    {
        try
        {
            var lines = ReadHeader().Split("\r\n");
            var target = lines[0].Split(' ')[1];
            var query = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "";
            var token = HttpUtility.ParseQueryString(query)["token"] ?? "";
            var key = lines.Select(l => l.Split(':', 2))
                .FirstOrDefault(h => h.Length == 2 && h[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
            if (key == null || (uiAuthToken != null && !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(uiAuthToken))))
            {
                Log.Warn($"{name}: websocket upgrade refused.");
                Write("HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return false;
            }

            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptGuid)));
            Write($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
            return true;
        }
        catch (Exception e) when (e is IOException or IndexOutOfRangeException)
        {
            Log.Warn($"{name}: websocket upgrade failed: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads byte by byte up to the blank line, so no websocket frame is consumed.
    /// </summary>
    private string ReadHeader()
    {
        var header = new StringBuilder();
        while (header.Length < 4 || header[^4] != '\r' || header[^1] != '\n' || header[^2] != '\r')
        {
            var b = Stream.ReadByte();
            if (b < 0 || header.Length > 16384)
            {
                throw new IOException("Connection closed during the upgrade request.");
            }

            header.Append((char)b);
        }

        return header.ToString();
    }

    private void Write(string response)
    {
        Stream.Write(Encoding.ASCII.GetBytes(response));
        Stream.Flush();
    }
}
