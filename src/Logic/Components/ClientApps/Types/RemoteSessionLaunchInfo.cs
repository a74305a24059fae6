namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// What the UI needs to launch a remote session of an app.
/// </summary>
public record RemoteSessionLaunchInfo(string AppId, string? Name, string Uri);
