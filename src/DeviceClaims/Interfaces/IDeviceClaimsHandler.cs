using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// The controller-facing side of the device claims.
/// </summary>
public interface IDeviceClaimsHandler
{
    DeviceClaimsToken? DeviceClaimsToken { get; }

    void CleanUp();

    /// <summary>
    /// Gathers the claims and publishes a new DeviceClaimsToken before it returns.
    /// </summary>
    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync);
}
