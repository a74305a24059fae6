using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// A snapshot of the OS proxy settings: the manual HTTP proxy, its bypass list and the PAC URL.
/// </summary>
public class OsProxyConfig
{
    public OsProxyServer HttpProxy { get; init; } = new();

    public int TotalProxies { get; init; }

    /// <summary>";"-separated bypass entries, "&lt;local&gt;" among them.</summary>
    public string ProxyOverride { get; init; } = "";

    public string AutoConfigUrl { get; set; } = "";

    public bool IsAutoConfigUrlEnabled { get; set; }

    /// <summary>
    /// The PAC script behind AutoConfigUrl, or "" when it is off, empty or cannot be fetched.
    /// </summary>
    public async Task<string> GetProxyAutoConfigScriptAsync()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
        {
            return "";
        }
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            return await client.GetStringAsync(AutoConfigUrl).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            Log.Warn("Cannot fetch the PAC script from " + AutoConfigUrl + ": " + ex.Message);
            return "";
        }
    }
}

public class OsProxyServer
{
    public bool IsEnabled { get; init; }

    public string Server { get; init; } = "";

    public int Port { get; init; }
}
