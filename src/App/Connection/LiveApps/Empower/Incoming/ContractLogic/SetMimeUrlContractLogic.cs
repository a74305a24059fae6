/*
 * Checks a profile URL against the admin-controlled profiles, switches to a stored profile that
 * matches it or creates one from the URL, then sets auto-login as asked.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Selects the profile of a profile URL, adding it first when it is new.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : IncomingContractLogic<UrlContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        var controllerUrl = UrlFormatter.ValidateControllerUrl(Contract.Url!, statusProvider.ProfilesControlledByAdminCollectives, out var urlConfig);
        // The lookup uses the validated controller URL and the identity provider name taken from
        // the URL's configuration.
        var profile = await statusProvider.SetupLogic.FindProfileAsync(controllerUrl, urlConfig.IdentityProviderName).ConfigureAwait(false);
        if (profile != null)
        {
            statusProvider.SwitchProfile(profile.ExtractedId!);
        }
        else
        {
            // Creation gets the raw URL as sent, not the validated controllerUrl.
            await statusProvider.SetupLogic.CreateNewProfileAsync(Contract.Url!).ConfigureAwait(false);
        }

        // Set on both paths, after the switch or the creation has finished.
        statusProvider.ShouldAutoLogin = Contract.AutoLogin;
        return null;
    }
}
