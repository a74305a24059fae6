namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The collective (controller CA and host) that owns an admin profile configuration.
/// </summary>
public record ConfiguringCollectiveIdentifier(string CaFingerprint, string ControllerHost);
