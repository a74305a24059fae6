using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Gathers the device claims from the system information and publishes them as a
/// DeviceClaimsToken. No on-demand command is run by this client: device scripts reach it only
/// from a controller whose host a licence-signed token vouches for.
/// </summary>
public class DeviceClaimsHandler(ISystemInformationProvider systemInformation) : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    public DeviceClaimsToken? DeviceClaimsToken { get; private set; }

    public event Action<DeviceClaimsToken?>? DeviceClaimsUpdated;

    /// <summary>
    /// The device claims changed, so the tokens that carry them are renewed.
    /// </summary>
    public event Action? DeviceClaimsNeedUpdate;

    public void CleanUp()
    {
        DeviceClaimsToken = null;
        DeviceClaimsUpdated?.Invoke(null);
    }

    public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        foreach (var claim in onDemandClaims)
        {
            Log.Warn($"On-demand claim {claim} is not supported by this client.");
        }

        var device = systemInformation.DeviceInfo;
        var claims = new Dictionary<string, string> { ["deviceId"] = device.DeviceId, ["hostname"] = device.Hostname, ["os"] = device.Os };

        DeviceClaimsToken = new DeviceClaimsToken(claims);
        DeviceClaimsUpdated?.Invoke(DeviceClaimsToken);

        return Task.CompletedTask;
    }
}
