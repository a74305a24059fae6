/*
 * Declares what the client can ask of one profile's session: its state as read-only properties, a
 * per-pass ProcessAsync driven by the caller's time, and commands to suspend, resume, log out and
 * react to configuration changes. Disposal is asynchronous, and
 * SessionCollection.ClearSessionsAsync awaits it after taking each session out of its list.
 */
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// One signed-in (or signing-in) session to one profile's controller.
/// </summary>
public interface ISessionLogic : IAsyncDisposable
{
    Profile? Profile { get; }

    /// <summary>
    /// Settable from outside: Setup resets it to default for every session of the selected
    /// profile's group.
    /// </summary>
    DateTimeOffset UnavailableAt { get; set; }

    ConnectionStatus ConnectionStatus { get; }

    IActionCenter ActionCenter { get; }

    bool IsSuspended { get; }

    ControllerDefinedClientSettings? ClientSettings { get; }

    string? HelpUrl { get; }

    SessionDetailsHandler SessionDetailsHandler { get; }

    /// <summary>
    /// Takes the current time from the caller instead of reading a clock.
    /// </summary>
    Task ProcessAsync(Time currentTime);

    Task SuspendAsync(bool byPolicy = false);

    void Resume();

    bool IsLicenseExpiredErrorMessage();

    void ClearLoginErrorMessage();

    void ResetAllSitesDownTimeStamp();

    void Logout(bool removeCredentials, ErrorMessage? errorMessage = null);

    void PortalBannerShown();

    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);

    Task AbortPendingUserActionsAsync(Type type);

    Task LogExtraInfoAsync(string systemTempDir);

    Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime);

    /// <summary>
    /// True when reachable, false when not, null on a local network problem.
    /// </summary>
    Task<bool?> IsControllerReachable(CancellationToken cancellationToken);
}
