using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// An application offered to the user: its id in the site's app map, the site, and what the
/// site's gateway announced of it.
/// </summary>
public record ClientApp(string Id, string SiteName, AppContract App);
