using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    /// <summary>
    /// Resolves through the system resolver within timeout seconds. A timeout or an empty answer
    /// throws SocketException, as a failed lookup does.
    /// </summary>
    public static async Task<IPHostEntry> ResolveAsync(string host, int timeout)
    {
        IPHostEntry entry;
        try
        {
            entry = await Dns.GetHostEntryAsync(host).WaitAsync(TimeSpan.FromSeconds(timeout)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new SocketException((int)SocketError.TimedOut);
        }
        if (entry.AddressList.Length == 0)
        {
            throw new SocketException((int)SocketError.NoData);
        }
        return entry;
    }
}
