namespace Shared.Client.Spa;

/// <summary>
/// A SpaConfig plus the SPA mode handed to the tunnel library.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    public string? Mode { get; set; }
}
