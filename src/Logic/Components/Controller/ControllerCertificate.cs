using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerCertificate
{
    /// <summary>
    /// One stored VPN certificate per user (distinguished name) per controller.
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string? distinguishedName)
    {
        return $"{controllerUrl.Url?.Authority}|{distinguishedName}";
    }
}
