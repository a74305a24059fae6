/*
 * Receives calls from the frontend over StreamJsonRpc and turns each into work for the backend.
 * Most methods log the call, wrap their arguments in a contract object, wrap that in a matching
 * contract-logic object, and await incomingContractLogic.ContractResponseAsync, handing its result
 * back as the RPC reply. A handful call StatusProvider or a plain method on incomingContractLogic
 * instead. Methods that web clients may not use call NotAllowedOnWeb first, so a rejected call
 * throws before anything is forwarded. The isWeb flag and liveAppInstance are fixed at
 * construction and shared by every call.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
///     The client JSON-RPC interface between the backend and frontend.
/// </summary>
public class EmpowerRpcService : EmpowerRpcServiceHandshake
{
    /// <summary>
    /// Dispatcher that every contract-based method hands its logic object to; it also serves the
    /// direct Logout, SuspendAsync, Resume and Shutdown calls.
    /// </summary>
    private readonly EmpowerIncomingContractLogic incomingContractLogic;
    /// <summary>
    /// Read only by NotAllowedOnWeb; readyAsync does not use it and checks
    /// StatusProvider.AppSettings.ClientType instead.
    /// </summary>
    private readonly bool isWeb;
    /// <summary>
    /// Copied into the contracts built by loginSamlAsync, switchUserExternalAsync and
    /// appTriggeredAsync; no other method reads it.
    /// </summary>
    private readonly Guid liveAppInstance;

    /// <summary>
    ///     Construct the RPC service responsible for relaying messages between the frontend and backend.
    /// </summary>
    /// <param name="statusProvider">The StatusProvider object</param>
    /// <param name="incomingContractLogic"></param>
    /// <param name="isWeb"></param>
    /// <param name="liveAppInstance">
    ///     The Live App's instance id. This interface is shared in Web. In Windows it should always be Guid.Empty.
    /// </param>
    public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb,
        Guid liveAppInstance) : base(statusProvider)
    {
        // No argument is checked for null here; a null incomingContractLogic would only fail
        // later, when a forwarding method dereferences it.
        this.incomingContractLogic = incomingContractLogic;
        this.isWeb = isWeb;
        this.liveAppInstance = liveAppInstance;
    }

    /// <inheritdoc />
    public async Task readyAsync(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        // Completes the ready step on StatusProvider first, passing autoLogin and the optional
        // settings blob unchanged; ConfigureAwait(false) lets the rest continue off the caller's
        // context, as at every await below.
        await StatusProvider.ReadyAsync(new ReadyParams
        {
            AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob
        }).ConfigureAwait(false);

        // Clear web login LiveApp after ready
        if (StatusProvider.AppSettings.ClientType == DeviceClaims.ClientType.Web)
        {
            // Uses the same logic class as removeLoginErrorAsync with an empty generic contract;
            // its result is discarded, so readyAsync still returns nothing to the frontend.
            // Non-web clients skip this step entirely.
            await incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(
                    new RemoveLoginErrorContractLogic(new RespondGenericContract()))
                .ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task<object?> setProfileAsync(string profile)
    {
        Log.Debug($"setProfile to '{profile}'");

        // Returns whatever ContractResponseAsync produces; the generic argument always names the
        // contract type placed inside the logic object.
        return await incomingContractLogic
            .ContractResponseAsync<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract
            {
                Profile = profile
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> removeProfileAsync(string profile)
    {
        Log.Debug($"removeProfile '{profile}'");
        // The guard comes after the debug log, so a rejected web call still leaves this log line
        // before the warning and exception.
        NotAllowedOnWeb(nameof(removeProfileAsync));

        // Same SetProfileContract shape as setProfileAsync; only the logic class differs, so one
        // payload type serves both setting and removing.
        return await incomingContractLogic
            .ContractResponseAsync<SetProfileContract>(new RemoveProfileContractLogic(new SetProfileContract
            {
                Profile = profile
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> setAutoStartAsync(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");
        // Unlike setAutoSamlAsync below, which has no guard, auto-start changes are refused for
        // web clients.
        NotAllowedOnWeb(nameof(setAutoStartAsync));

        return await incomingContractLogic
            .ContractResponseAsync<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract
            {
                AutoStart = autoStart
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> setAutoSamlAsync(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");

        // No NotAllowedOnWeb call here, so web and non-web clients both reach
        // SetAutoSamlContractLogic.
        return await incomingContractLogic
            .ContractResponseAsync<SetAutoSamlContract>(new SetAutoSamlContractLogic(new SetAutoSamlContract
            {
                AutoSaml = autoSaml
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> setPinCachingAsync(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        NotAllowedOnWeb(nameof(setPinCachingAsync));

        return await incomingContractLogic
            .ContractResponseAsync<SetPinCachingContract>(new SetPinCachingContractLogic(new SetPinCachingContract
            {
                PinCaching = pinCaching
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> verifyUserApprovalAsync(string? a = null)
    {
        Log.Debug("VerifyUserApproval");

        // The contract is sent empty; nothing from the call's arguments reaches the logic object.
        return await incomingContractLogic
            .ContractResponseAsync<VerifyUserApprovalContract>(
                new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()))
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> setProvidedUrlAsync(string url)
    {
        Log.Debug($"SetProvidedUrl with '{url}'");
        NotAllowedOnWeb(nameof(setProvidedUrlAsync));

        // Shares SetMimeUrlContractLogic with setMimeUrlAsync but leaves AutoLogin at whatever
        // UrlContract initialises it to; only setMimeUrlAsync sets it explicitly.
        return await incomingContractLogic
            .ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract
            {
                Url = url
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> validateUrlAsync(string url)
    {
        Log.Debug($"ValidateUrl with '{url}'");
        NotAllowedOnWeb(nameof(validateUrlAsync));

        // Same UrlContract payload as the two set methods, but routed to ValidateUrlContractLogic.
        return await incomingContractLogic
            .ContractResponseAsync<UrlContract>(new ValidateUrlContractLogic(new UrlContract
            {
                Url = url
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> setMimeUrlAsync(string url, bool autoLogin)
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb(nameof(setMimeUrlAsync));

        // Example: setMimeUrlAsync(url, true) builds a UrlContract with Url = url and AutoLogin =
        // true and hands it to the same logic class as setProvidedUrlAsync.
        return await incomingContractLogic
            .ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract
            {
                Url = url, AutoLogin = autoLogin
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> setLocaleAsync(string locale)
    {
        Log.Debug($"setLocale to '{locale}'");

        // Available to web clients too, since there is no NotAllowedOnWeb guard.
        return await incomingContractLogic
            .ContractResponseAsync<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract
            {
                Locale = locale
            })).ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> loginCredentialsAsync(string username, string password, bool rememberMe = false,
        bool useStoredCredentials = false)
    {
        // Only the username is logged; the password and both flags stay out of the log.
        Log.Debug($"LoginCredentials with username '{username}'");

        // Besides the contract, the logic object receives StatusProvider.AppSettings.CryptoKey,
        // read afresh on each call.
        return await incomingContractLogic
            .ContractResponseAsync<LoginCredentialsContract>(new LoginCredentialsContractLogic(new LoginCredentialsContract
            {
                Username = username,
                Password = password,
                RememberMe = rememberMe,
                UseStoredCredentials = useStoredCredentials
            }, StatusProvider.AppSettings.CryptoKey)).ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> loginSamlAsync(string? a = null)
    {
        Log.Debug("LoginSaml");

        // SwitchUser is not set here, so it keeps its initial value; switchUserExternalAsync is
        // the only caller that sets it to true.
        return await incomingContractLogic
            .ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract
            {
                LiveAppInstance = liveAppInstance
            })).ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> switchUserExternalAsync(string? a = null)
    {
        Log.Debug("SwitchUserExternal");

        // Same logic class as loginSamlAsync; the contracts differ only in SwitchUser = true, and
        // both carry this instance's liveAppInstance.
        return await incomingContractLogic
            .ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract
            {
                SwitchUser = true, LiveAppInstance = liveAppInstance
            })).ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> loginCertificateAsync(string thumbprint)
    {
        // The thumbprint itself is not logged.
        Log.Debug("LoginCertificate");

        return await incomingContractLogic
            .ContractResponseAsync<LoginCertificateContract>(new LoginCertificateContractLogic(new LoginCertificateContract
                {
                    Thumbprint = thumbprint
                }))
            .ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> loginCertificatePinAsync(string pin)
    {
        Log.Debug("LoginCertificatePin");

        // Shares LoginCertificatePinContractLogic with loginCertificatePinCancelAsync; here Pin is
        // set and CancelPin is left unset. The PIN is not logged.
        return await incomingContractLogic
            .ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract
                {
                    Pin = pin
                }))
            .ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> loginCertificatePinCancelAsync(string? a = null)
    {
        Log.Debug("LoginCertificatePinCancel");

        // Cancelling sends CancelPin = true with no Pin, through the same logic class as
        // loginCertificatePinAsync.
        return await incomingContractLogic
            .ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract
            {
                CancelPin = true
            }))
            .ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> loginCertificateRefreshAsync(string? a = null)
    {
        Log.Debug("loginCertificateRefresh");

        // Refresh = true is the only field set; refresh has its own logic class while sharing
        // LoginCertificateContract.
        return await incomingContractLogic
            .ContractResponseAsync<LoginCertificateContract>(new LoginCertificateRefreshContractLogic(new LoginCertificateContract
            {
                Refresh = true
            }))
            .ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> loginMfaCodeAsync(string pin)
    {
        Log.Debug("LoginMfaCode");

        // LoginMfaCodeContract is shared with loginMfaFido2PinAsync; the logic class decides what
        // the Pin is used for.
        return await incomingContractLogic
            .ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(new LoginMfaCodeContract
            {
                Pin = pin
            })).ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> loginMfaFido2Async(string? a = null)
    {
        Log.Debug("LoginMfaFido2");

        // EmptyContract carries no data, so the logic class alone identifies the request.
        return await incomingContractLogic
            .ContractResponseAsync<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> loginMfaFido2PinAsync(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");

        return await incomingContractLogic
            .ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract
            {
                Pin = pin
            })).ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> loginMfaPushAsync(string? a = null)
    {
        Log.Debug("LoginMfaPush");

        return await incomingContractLogic
            .ContractResponseAsync<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> removeLoginErrorAsync(string? a = null)
    {
        Log.Debug("removeLoginError");

        // The same call readyAsync makes for web clients, but here the result goes back to the
        // frontend.
        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()))
            .ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> abortProfileSelectionAsync(string? a = null)
    {
        Log.Debug("AbortProfileSelection");

        return await incomingContractLogic
            .ContractResponseAsync<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> cancelAutoLoginAsync(string? a = null)
    {
        Log.Debug("CancelAutoLogin");

        // Not marked as a login step, unlike cancelLoginAsync below, and uses its own logic class.
        return await incomingContractLogic
            .ContractResponseAsync<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public async Task<object?> cancelLoginAsync(string? a = null)
    {
        Log.Debug("CancelLogin");

        return await incomingContractLogic
            .ContractResponseAsync<EmptyContract>(new CancelLoginContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    // Login Step
    /// <inheritdoc />
    public void logout(string? a = null)
    {
        Log.Debug("Logout");
        // Synchronous: nothing is awaited and no result is returned to the frontend.
        incomingContractLogic.Logout();
    }

    /// <inheritdoc />
    public async Task suspendAsync(string? a = null)
    {
        Log.Debug("Suspend");
        NotAllowedOnWeb(nameof(suspendAsync));

        // The only awaited lifecycle call in this class; the guard above throws before it for web
        // clients.
        await incomingContractLogic.SuspendAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void resume(string? a = null)
    {
        Log.Debug("Resume");
        NotAllowedOnWeb(nameof(resume));

        // Resume runs synchronously and, like suspendAsync, is refused on web.
        incomingContractLogic.Resume();
    }

    /// <inheritdoc />
    public void quit(string? a = null)
    {
        // Logged at Info rather than Debug and before the guard, so web quit attempts are also
        // recorded at this level.
        Log.Info("Quit request received from UI.");
        NotAllowedOnWeb(nameof(quit));
        // Reached only when isWeb is false.
        incomingContractLogic.Shutdown();
    }

    /// <inheritdoc />
    public async Task<object?> respondMotdAsync(string id)
    {
        Log.Debug($"respondMotd with id: {id}");

        // The message-of-the-day id gets its own contract type, whereas many respond methods use
        // RespondGenericContract.
        return await incomingContractLogic
            .ContractResponseAsync<MessageOfTheDayContract>(new RespondMotdContractLogic(new MessageOfTheDayContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondUnsupportedShortcutAsync(string id)
    {
        Log.Debug($"respondUnsupportedShortcut with id: {id}");

        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> activateUserActionAsync(string id)
    {
        Log.Debug($"activateUserAction with id: {id}");

        // Activate and deactivate send the same UserActionContract; only the logic class tells
        // them apart.
        return await incomingContractLogic
            .ContractResponseAsync<UserActionContract>(new ActivateActionContractLogic(new UserActionContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> deactivateUserActionAsync(string id)
    {
        Log.Debug($"deactivateUserAction with id: {id}");

        return await incomingContractLogic
            .ContractResponseAsync<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondMessageAsync(string id)
    {
        Log.Debug($"RespondMessage with id: {id}");

        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondReasonAsync(string id, string reason)
    {
        // Unlike the other respond methods, every argument, including the reason text, is written
        // to the debug log.
        Log.Debug($"RespondReason with id:{id} and reason: {reason}");

        return await incomingContractLogic
            .ContractResponseAsync<RespondReasonContract>(new RespondReasonContractLogic(new RespondReasonContract
            {
                Id = id,
                Reason = reason
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondRenewCredentialsAsync(string id, string password)
    {
        // The password stays out of the log; only the id appears.
        Log.Debug($"RespondRenewCredentials with id: {id}");

        // RespondCredentialsContract is reused by respondEnterPasswordAsync with a different logic
        // class.
        return await incomingContractLogic
            .ContractResponseAsync<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract
            {
                Id = id, Password = password
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondRenewCertificateAsync(string id)
    {
        Log.Debug($"RespondRenewCertificate with id: {id}");

        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondRenewCertificatePinAsync(string id, string pin)
    {
        Log.Debug($"RespondRenewCertificatePin with id: {id}");

        // id and pin travel together in one contract; the PIN is not logged.
        return await incomingContractLogic
            .ContractResponseAsync<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract
            {
                Id = id, Pin = pin
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondRenewExternalAsync(string id)
    {
        Log.Debug($"RespondRenewExternal with id: {id}");

        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(new RespondRenewExternalContractLogic(new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondMfaCodeAsync(string id, string pin)
    {
        Log.Debug($"RespondMfaCode with id: {id}");

        // RespondMfaContract also serves respondMfaFido2PinAsync; RespondMfaContractLogic handles
        // the code case.
        return await incomingContractLogic
            .ContractResponseAsync<RespondMfaContract>(new RespondMfaContractLogic(new RespondMfaContract
            {
                Id = id, Pin = pin
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondMfaFido2Async(string id)
    {
        Log.Debug($"RespondMfaFido2 with id: {id}");

        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(new RespondMfaFido2ContractLogic(new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondMfaFido2PinAsync(string id, string pin)
    {
        Log.Debug($"RespondMfaFido2Pin with id: {id}");

        return await incomingContractLogic
            .ContractResponseAsync<RespondMfaContract>(new RespondMfaFido2PinContractLogic(new RespondMfaContract
            {
                Id = id, Pin = pin
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondMfaPushAsync(string id)
    {
        Log.Debug($"RespondMfaPush with id: {id}");

        // The push response uses UserActionContract rather than RespondGenericContract, though
        // only Id is set.
        return await incomingContractLogic
            .ContractResponseAsync<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondEnterPasswordAsync(string id, string password)
    {
        Log.Debug($"respondEnterPassword with id: {id}");
        return await incomingContractLogic
            .ContractResponseAsync<RespondCredentialsContract>(new RespondEnterPasswordContractLogic(new RespondCredentialsContract
            {
                Id = id, Password = password
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondEnterPasswordCertificateAsync(string id)
    {
        // Both overloads of respondEnterPasswordCertificateAsync write this same log text, so the
        // log does not show which one ran.
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        // One-argument form: only the id is sent, through
        // RespondEnterPasswordCertificateContractLogic.
        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondEnterPasswordCertificateAsync(string id, string pin)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");

        // Two-argument form: id and pin go to a separate PIN logic class inside a
        // RespondCertificatePinContract.
        return await incomingContractLogic
            .ContractResponseAsync<RespondCertificatePinContract>(
                new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract
                {
                    Id = id, Pin = pin
                })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondEnterPasswordExternalAsync(string id)
    {
        Log.Debug($"respondEnterPasswordExternal with id:{id}");

        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondReconnectFallbackProfileAsync()
    {
        Log.Debug("respondReconnectFallbackProfile");

        // Neither fallback-profile method takes arguments; both send an empty generic contract and
        // differ only in logic class.
        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(
                new RespondReconnectFallbackProfileContractLogic(new RespondGenericContract()))
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondCancelReconnectFallbackProfileAsync()
    {
        Log.Debug("respondCancelReconnectFallbackProfile");

        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(
                new RespondReconnectFallbackProfileCancelContractLogic(new RespondGenericContract()))
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondClientUpdateAsync(string? a = null)
    {
        Log.Debug("respondClientUpdate");

        return await incomingContractLogic
            .ContractResponseAsync<EmptyContract>(new RespondClientUpdateContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> respondProfileConfigurationUpdateAsync(string id)
    {
        // The id is not included in this log line.
        Log.Debug("respondProfileConfigurationUpdate");

        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract
            {
                Id = id
            }))
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> triggerUserActionBackAsync(string id)
    {
        // The log text reads respondUserActionBack, not the method name, so search the logs for
        // that string.
        Log.Debug("respondUserActionBack");

        return await incomingContractLogic
            .ContractResponseAsync<RespondGenericContract>(new RespondUserActionBackContractLogic(new RespondGenericContract
            {
                Id = id
            }))
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> appTriggeredAsync(string id)
    {
        Log.Debug($"appTriggered with id: {id}");

        // Adds this service's liveAppInstance alongside the app id.
        return await incomingContractLogic
            .ContractResponseAsync<AppTriggeredContract>(new AppTriggeredContractLogic(new AppTriggeredContract
            {
                Id = id, LiveAppInstance = liveAppInstance
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> appCancelledAsync(string? id = null)
    {
        // id may be null; string interpolation then writes it as empty.
        Log.Debug($"respondAppCancelled with id: {id}");

        // Id is passed through even when null, and no liveAppInstance is added, unlike
        // appTriggeredAsync.
        return await incomingContractLogic
            .ContractResponseAsync<AppCancelledContract>(new AppCancelledContractLogic(new AppCancelledContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<string> saveLogs(string? a = null)
    {
        Log.Debug($"{nameof(saveLogs)}");

        // Goes straight to StatusProvider with no contract; the string it returns becomes the RPC
        // result.
        return await StatusProvider.SaveLogsAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> getEntitlementsAsync(string? a = null)
    {
        Log.Debug("getEntitlements");

        return await incomingContractLogic
            .ContractResponseAsync<EmptyContract>(new GetEntitlementsContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<object?> systemInformationAsync(string locale, string os, string deviceId,
        BrowserInformation browser, string host)
    {
        // browser and host are passed on but not logged.
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");

        return await incomingContractLogic
            .ContractResponseAsync<SetSystemInformationContract>(new SetSystemInformationContractLogic(new SetSystemInformationContract
            {
                Locale = locale,
                Os = os,
                DeviceId = deviceId,
                Browser = browser,
                Host = host
            })).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
        // Direct StatusProvider call; nothing is returned to the frontend.
        StatusProvider.PortalIntroductionShown();
    }

    /// <inheritdoc />
    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received");
        // Always passes true; no method in this class passes false.
        StatusProvider.SetNoIntroMessage(true);
    }

    /// <inheritdoc />
    public void reloadWebProfiles()
    {
        Log.Warn($"{nameof(reloadWebProfiles)}: Should only be used for debug. If you're seeing this, something is wrong.");
        // Not guarded by NotAllowedOnWeb, so any client can trigger it, and the warning above is
        // logged on every call.
        StatusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// Guard for calls web clients may not make; callers place it before forwarding, so a rejected
    /// call never reaches incomingContractLogic.
    /// </summary>
    private void NotAllowedOnWeb(string apiName)
    {
        // Non-web instances return at once and the caller carries on.
        if (!isWeb)
        {
            return;
        }

        Log.Warn("Web Client attempted an API that is not allowed.");

        // StreamJsonRpc passes a LocalRpcException back to the caller as a JSON-RPC error with this
        // message and the code -10. The method name goes only in the error's data; the warning
        // above does not include it.
        throw new LocalRpcException("Not allowed") { ErrorCode = -10, ErrorData = $"Web Client attempted to invoke '{apiName}'" };
    }
}
