using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The validated controller base URL and the controller's SPA settings from the profile URL.
/// </summary>
public class ControllerUrl(Uri? url, SpaConfigWithMode? spa)
{
    public Uri? Url { get; } = url;

    public SpaConfigWithMode? Spa { get; } = spa;

    public override string ToString()
    {
        return Url?.ToString() ?? "";
    }
}
