using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The program's persistent settings, with the defaults an administrator provides.
/// </summary>
public interface ISettingsManager
{
    /// <summary>
    /// The ExtractedId of the selected profile.
    /// </summary>
    string? Profile { get; set; }

    bool IsService { get; }

    bool IsWeb { get; }

    /// <summary>
    /// Profile URLs set up at first start.
    /// </summary>
    IReadOnlyList<string>? DefaultProfiles { get; }

    /// <summary>
    /// A profile URL set up at first start, after the default profiles.
    /// </summary>
    Uri? ControllerUrl { get; }

    /// <summary>
    /// CA fingerprints of the collectives whose profiles an administrator controls.
    /// </summary>
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    bool AutoSaml { get; set; }

    bool NoIntroMessage { get; set; }

    bool AutoStart { get; set; }

    bool PinCaching { get; set; }

    TimeoutSettings TimeoutSettings { get; }

    /// <summary>
    /// The controller's client policy, for the UI.
    /// </summary>
    UiControllerSettingsContract? UiControllerSettings { set; }

    /// <summary>
    /// The message of the day the user confirmed, by controller host, so it is not shown again.
    /// </summary>
    void AddOrUpdateConfirmedMessageOfTheDay(string controllerHost, string message);

    Dictionary<string, string> ConfirmedMessagesOfTheDay { get; }

    void Wipe();
}
