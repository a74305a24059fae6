namespace Shared.Proxy;

/// <summary>
/// Leaves the OS proxy settings alone: reads an empty configuration and applies nothing.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig() => new();

    public void SetOsProxyConfig(OsProxyConfig config)
    {
    }
}
