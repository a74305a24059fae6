namespace Shared.Proxy;

/// <summary>
/// Reads and replaces the OS per-user proxy settings as a whole.
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig config);
}
