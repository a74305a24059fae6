namespace Shared.Client.DeviceClaims;

/// <summary>
/// The kind of client this back end serves.
/// </summary>
public enum ClientType
{
    Desktop,
    Web,
    Service,
    Headless,
    Connector,
    Sso
}
