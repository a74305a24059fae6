using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds the controller login API that SetupLogic initialises controllers with.
/// </summary>
public static class ControllerLoginApiFactory
{
    /// <summary>
    /// Every call builds its own tokens, certificates and device claims: SetupLogic disposes the
    /// result, and disposing clears them.
    /// </summary>
    public static IControllerLoginApi Create(ISecureStorage secureStorage, ISystemInformationProvider systemInformation, Setup setup, int connectionTimeout)
    {
        var tokens = new TokenProvider();
        var certificates = new CertificateProvider(secureStorage, tokens);
        var controllerApi = new ControllerApi(secureStorage, systemInformation, certificates, tokens, setup, new DeviceClaimsHandler(systemInformation),
            new OverrideSrcIpProvider(), connectionTimeout);
        return new ControllerLoginApi(controllerApi, certificates, secureStorage, tokens, false);
    }
}
