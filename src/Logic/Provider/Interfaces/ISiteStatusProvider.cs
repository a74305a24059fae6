namespace Shared.Client.Logic.Provider.Interfaces;

public interface ISiteStatusProvider
{
    /// <summary>
    /// Raised with the name of a site whose VPN connection went down.
    /// </summary>
    event Action<string>? OnVpndDisconnected;
}
