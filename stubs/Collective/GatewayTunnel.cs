// Stand-in for one gateway's end of a VPN tunnel. Control packets are [250][subtype][length:2 BE]
// [payload]. JSON-RPC (7) and ROUTES (5, 10) payloads are [compression][body], the body zlib-packed
// (compression 2) above 100 bytes. A body that does not fit one packet goes out as FRAGMENT (8)
// packets: [inner subtype][compression][bytes still to come:4 BE][chunk of at most 65,529 bytes].
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace Collective;

/// <summary>
/// Sends control packets to one client over the TLS stream and reads the client's packets back
/// until the stream fails or is closed. SendBody zlib-packs a body over 100 bytes and splits one
/// too large for a single packet into FRAGMENT packets. SendPacket writes under a lock, so a PONG
/// from the read loop and messages sent by other callers do not interleave. ReadAsync gathers
/// fragments in a buffer it shares across calls and hands each JSON-RPC body, inflated where
/// needed, to the callback. Any other subtype, and any packet not starting with 250, is read and
/// dropped.
/// </summary>
public sealed class GatewayTunnel(TcpClient client, SslStream stream, Action<GatewayTunnel, string> onMessage)
{
    internal const byte Ready = 0;
    private const byte Ping = 2;
    private const byte Pong = 3;
    private const byte Routes = 5;
    private const byte JsonRpc = 7;
    private const byte Fragment = 8;
    private const byte AppHealth = 9;
    private const byte ExcludedRoutes = 10;
    private const int MaxChunk = 65529;

    private readonly MemoryStream _fragments = new();
    private readonly object _writeLock = new();

    /// <summary>Sends one JSON-RPC message (JSON text) to the client.</summary>
    public void SendMessage(string json) => SendBody(JsonRpc, Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Sends the complete current set of dynamic (or excluded) routes, each "address/prefix".
    /// </summary>
    public void SendRoutes(IEnumerable<string> routes, bool excluded = false)
    {
        var records = new MemoryStream();
        foreach (var route in routes)
        {
            var parts = route.Split('/');
            var address = IPAddress.Parse(parts[0]).GetAddressBytes();
            records.WriteByte((byte)(address.Length == 4 ? 4 : 6));
            records.WriteByte(byte.Parse(parts[1]));
            records.Write(address);
        }
        SendBody(excluded ? ExcludedRoutes : Routes, records.ToArray());
    }

    public void SendAppHealth(uint total, uint unhealthy)
    {
        var payload = new byte[9];
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(1), total);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(5), unhealthy);
        SendPacket(AppHealth, payload);
    }

    public void Close()
    {
        stream.Dispose();
        client.Dispose();
    }

    private void SendBody(byte subtype, byte[] body)
    {
        byte compression = 0;
        if (body.Length > 100)
        {
            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal))
            {
                zlib.Write(body);
            }
            body = packed.ToArray();
            compression = 2;
        }
        if (1 + body.Length <= ushort.MaxValue)
        {
            SendPacket(subtype, [compression, .. body]);
            return;
        }
        for (var sent = 0; sent < body.Length;)
        {
            var chunk = Math.Min(MaxChunk, body.Length - sent);
            var payload = new byte[6 + chunk];
            payload[0] = subtype;
            payload[1] = compression;
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(2), (uint)(body.Length - sent - chunk));
            body.AsSpan(sent, chunk).CopyTo(payload.AsSpan(6));
            SendPacket(Fragment, payload);
            sent += chunk;
        }
    }

    internal void SendPacket(byte subtype, byte[] payload)
    {
        byte[] packet = [250, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload];
        lock (_writeLock)
        {
            stream.Write(packet);
            stream.Flush();
        }
    }

    /// <summary>
    /// Reads the client's packets until the tunnel closes: answers PING, reassembles fragments and
    /// hands each JSON-RPC message on.
    /// </summary>
    internal async Task ReadAsync()
    {
        var header = new byte[4];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header).ConfigureAwait(false);
                var payload = new byte[header[2] * 256 + header[3]];
                await stream.ReadExactlyAsync(payload).ConfigureAwait(false);
                if (header[0] != 250)
                {
                    continue;
                }
                switch (header[1])
                {
                    case Ping:
                        SendPacket(Pong, payload);
                        break;
                    case JsonRpc when payload.Length > 1:
                        Receive(payload[0], payload[1..]);
                        break;
                    case Fragment when payload.Length > 6:
                        _fragments.Write(payload, 6, payload.Length - 6);
                        if (BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(2)) == 0)
                        {
                            Receive(payload[1], _fragments.ToArray());
                            _fragments.SetLength(0);
                        }
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    private void Receive(byte compression, byte[] body)
    {
        if (compression == 2)
        {
            using var zlib = new ZLibStream(new MemoryStream(body), CompressionMode.Decompress);
            var unpacked = new MemoryStream();
            zlib.CopyTo(unpacked);
            body = unpacked.ToArray();
        }
        onMessage(this, Encoding.UTF8.GetString(body));
    }
}
