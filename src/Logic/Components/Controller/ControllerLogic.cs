using System.IO;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Debug.Extensions;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller side of the logged-in state: renews the claims and entitlement tokens when they
/// are marked for it or near their end, looks for the next CA and gathers the device claims again
/// on a schedule, and uploads the logs a gateway asked for. An unreachable controller asks for a
/// failover of the profile group; disposing signs out at the controller.
/// </summary>
public class ControllerLogic(ControllerApi controllerApi, ITokenProvider tokenProvider, CertificateProvider certificateProvider, ControllerUrl controllerUrl)
    : IAsyncDisposable
{
    private static readonly TimeSpan RenewBeforeExpiry = TimeSpan.FromMinutes(5);
    private const double ScheduleInterval = 3600;

    private readonly RetryTimer _retryTimer = new RetryTimerIncreasing((TimePassed)5d, (TimePassed)60d, RetryTimer.TimerState.Due);
    private readonly RetryTimer _scheduleTimer = new((TimePassed)ScheduleInterval, RetryTimer.TimerState.Due);

    /// <summary>
    /// Takes the session's public Logout, so a sign-out asked for here shows its message.
    /// </summary>
    public event Action<bool, ErrorMessage?>? OnLogout;

    public event Func<Task<bool>>? OnCollectiveFailoverTriggeredAsync;

    /// <summary>
    /// Raised after new entitlement tokens came; true when the selected profile is tried again.
    /// </summary>
    public event Func<bool>? OnRefreshSelectedProfile;

    public void ForceDeviceClaimUpdate()
    {
        _scheduleTimer.State = RetryTimer.TimerState.Due;
        _retryTimer.State = RetryTimer.TimerState.Due;
    }

    public void ResetRetryTimer()
    {
        _retryTimer.ResetToDefault();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await controllerApi.LogOutAsync().ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or HttpException or CertificateInvalidException)
        {
            Log.Warn($"Signing out at the controller failed: {e.Message}");
        }
    }

    public async Task ProcessAsync(Time currentTime)
    {
        if (!_retryTimer.IsDue(currentTime))
        {
            return;
        }

        try
        {
            if (tokenProvider.SendLogs is { } logs)
            {
                tokenProvider.SendLogs = null;
                Log.Info($"Uploading the logs '{logs.Id}' that {logs.DebugName} asked for.");
                await controllerApi.UploadLogsAsync(logs.Id, logs.Hostname, logs.Path).ConfigureAwait(false);
            }

            if (tokenProvider.ClaimsTokenValidity != TokenValidity.Valid ||
                IsNearExpiry(DateTimeOffset.FromUnixTimeSeconds(tokenProvider.ClaimsToken?.Info.Expiration ?? 0).UtcDateTime))
            {
                Log.Info("Refreshing the claims token.");
                if (await controllerApi.RefreshClaimsTokenAsync().ConfigureAwait(false) is { } claimsToken)
                {
                    tokenProvider.ClaimsToken = claimsToken;
                }
            }

            if (tokenProvider.EntitlementTokensValidity != TokenValidity.Valid ||
                tokenProvider.AuthorizationData?.Tokens.Exists(token => IsNearExpiry(token.TokenInfo.ExpirationTime)) == true)
            {
                await controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
                if (OnRefreshSelectedProfile?.Invoke() == true)
                {
                    return;
                }
            }

            if (_scheduleTimer.IsDue(currentTime))
            {
                _scheduleTimer.Start(currentTime);
                await certificateProvider.RetrieveNextCaCertificateAsync(controllerUrl, controllerApi).ConfigureAwait(false);
                await controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
            }

            // Tokens the controller did not renew are asked for again after the back-off.
            if (tokenProvider.ClaimsTokenValidity == TokenValidity.Valid && tokenProvider.EntitlementTokensValidity == TokenValidity.Valid)
            {
                _retryTimer.ResetToDefault();
                return;
            }
        }
        catch (HttpUnauthorizedException)
        {
            Log.Warn("The controller no longer takes the session's tokens.");
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InvalidClaimsToken));
        }
        catch (Exception e) when (e is IOException or HttpException or CertificateInvalidException)
        {
            Log.Warn($"Request to the controller failed: {e.Message}");
            if (e is IOException && OnCollectiveFailoverTriggeredAsync != null && await OnCollectiveFailoverTriggeredAsync.InvokeAsync().ConfigureAwait(false))
            {
                return;
            }
        }

        _retryTimer.Start(currentTime);
    }

    private static bool IsNearExpiry(DateTime expirationTime)
    {
        return expirationTime.ToUniversalTime() - DateTime.UtcNow < RenewBeforeExpiry;
    }
}
