/*
 * Gets CA certificate text for a controller URL; the next call may return null.
 */
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ICaCertificateFetcher
{
    Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl);

    Task<string?> GetNextCaCertificateAsync();
}
