namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Test keys for licence-signed tokens, tried after the built-in key. This build holds none.
/// </summary>
public static class LicensePublicKeys
{
    public static IEnumerable<string> LicenseTestPublicKeys { get; } = [];
}
