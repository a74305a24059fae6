// Stand-in for the native TLS/DTLS/QUIC tunnel library behind the shim_* calls. Every transport is
// TLS over TCP here (SslStream), with the p12 client certificate (base64 PKCS#12, no password)
// and the CA (PEM); no SPA knock is sent. Pack and unpack are zlib (type 2).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    private sealed record Tunnel(TcpClient Client, SslStream Stream);

    private static readonly ConcurrentDictionary<uint, Tunnel> _tunnels = new();
    private static int _lastTunnel;

    /// <summary>
    /// Opens a tunnel to ip:port and returns its handle, or 0 with the error set. host is the name
    /// the server certificate must carry; when it is empty the certificate must carry ip.
    /// </summary>
    public static uint shim_connect(string name, string host, string ip, int port, int timeout, bool validateCertificate, bool dtls, bool quic, string p12, string ca, string? spaMode, string? spaName, string? spaKey, string? reserved, string clientVersion, string? connectionBrokers, out VpnDriverError error)
    {
        var code = VpnErrorCode.BadCACertificate;
        var client = new TcpClient();
        try
        {
            using var caCertificate = X509Certificate2.CreateFromPem(ca);
            code = VpnErrorCode.BadClientCertificate;
            var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
            code = VpnErrorCode.GenericError;
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
            client.ConnectAsync(ip, port, cancel.Token).AsTask().GetAwaiter().GetResult();
            var stream = new SslStream(client.GetStream());
            stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = string.IsNullOrEmpty(host) ? ip : host,
                ClientCertificateContext = SslStreamCertificateContext.Create(certificate, null),
                RemoteCertificateValidationCallback = (_, serverCertificate, _, errors) =>
                {
                    if (validateCertificate)
                    {
                        code = errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? VpnErrorCode.ServerNameError
                            : serverCertificate is X509Certificate2 server && IsIssuedBy(server, caCertificate) ? VpnErrorCode.GenericError
                            : VpnErrorCode.BadServerCertificate;
                    }
                    return code == VpnErrorCode.GenericError;
                },
            }, cancel.Token).GetAwaiter().GetResult();
            var handle = (uint)Interlocked.Increment(ref _lastTunnel);
            _tunnels[handle] = new Tunnel(client, stream);
            error = new VpnDriverError { VpnErrorCode = VpnErrorCode.None };
            return handle;
        }
        catch (Exception ex)
        {
            client.Dispose();
            error = new VpnDriverError { VpnErrorCode = code, Message = ex.Message };
            return 0;
        }
    }

    private static bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 ca)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

    public static int shim_disconnect(uint tunnel)
    {
        if (_tunnels.TryRemove(tunnel, out var open))
        {
            open.Stream.Dispose();
            open.Client.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// A direct TLS connection traverses no NAT.
    /// </summary>
    public static string shim_get_nat_mode(uint tunnel) => "none";

    /// <summary>
    /// Writes one whole packet and returns len, or -1 when the tunnel is gone or fails.
    /// </summary>
    public static int shim_write(uint tunnel, byte[] buf, int len, int flags)
    {
        if (!_tunnels.TryGetValue(tunnel, out var open))
        {
            return -1;
        }
        try
        {
            lock (open)
            {
                open.Stream.Write(buf, 0, len);
                open.Stream.Flush();
            }
            return len;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Reads the next packet, framed by the big-endian length in bytes 2 and 3 of its header, or
    /// null once the tunnel is closed. The proxy stand-in reads its tunnels with this.
    /// </summary>
    internal static byte[]? ReadPacket(uint tunnel)
    {
        if (!_tunnels.TryGetValue(tunnel, out var open))
        {
            return null;
        }
        try
        {
            var header = new byte[4];
            open.Stream.ReadExactly(header);
            var packet = new byte[4 + header[2] * 256 + header[3]];
            header.CopyTo(packet, 0);
            open.Stream.ReadExactly(packet, 4, packet.Length - 4);
            return packet;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Compresses src with zlib into dst at dstOffset. Returns the packed size, or -1 (dst left as
    /// it was) when the type is not 2 or the result does not fit in dstCap bytes.
    /// </summary>
    public static int shim_pack(int type, byte[] src, int srcLen, byte[] dst, int dstOffset, int dstCap)
    {
        if (type != 2)
        {
            return -1;
        }
        var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
        {
            zlib.Write(src, 0, srcLen);
        }
        var packed = output.ToArray();
        if (packed.Length > dstCap)
        {
            return -1;
        }
        packed.CopyTo(dst, dstOffset);
        return packed.Length;
    }

    /// <summary>
    /// Inflates zlib data into dst. Returns the size, or -1 for bad data or more than dstCap bytes.
    /// </summary>
    public static int shim_unpack(int type, byte[] src, int srcOffset, int srcLen, byte[] dst, int dstCap)
    {
        if (type != 2)
        {
            return -1;
        }
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(src, srcOffset, srcLen), CompressionMode.Decompress);
            var length = zlib.ReadAtLeast(dst.AsSpan(0, dstCap), dstCap, throwOnEndOfStream: false);
            return length == dstCap && zlib.ReadByte() != -1 ? -1 : length;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }

    public static void shim_log_device(string message) => Log.Info("Tunnel device: " + message);
}
