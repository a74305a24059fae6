/*
 * Copies three toggles out of the controller's client settings into a smaller contract for the UI,
 * keeping each value unchanged.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The controller's client policy as the UI reads it.
/// </summary>
public class UiControllerSettingsContract
{
    public Toggle KeepMeSignedIn { get; set; }

    public Toggle SamlAutoSignIn { get; set; }

    public Toggle AutoStart { get; set; }

    public static UiControllerSettingsContract? FromControllerSettings(ControllerDefinedClientSettings? settings)
    {
        // A null settings object gives null rather than a contract holding default toggles.
        return settings == null
            ? null
            : new UiControllerSettingsContract { KeepMeSignedIn = settings.KeepMeSignedIn, SamlAutoSignIn = settings.SamlAutoSignIn, AutoStart = settings.AutoStart };
    }
}
