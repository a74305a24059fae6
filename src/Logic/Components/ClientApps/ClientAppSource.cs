using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The apps one site's gateway announced; each announcement replaces the list.
/// </summary>
public class ClientAppSource
{
    public List<ClientApp> ClientApps { get; set; } = [];
}
