using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The UI's whole state, sent with sendCurrentState each time a part of it changes.
/// </summary>
public class CurrentStateContract
{
    public ConnectionStatus ConnectionStatus { get; init; }

    public bool Suspended { get; init; }

    /// <summary>
    /// The user's settings, update progress, last profile switch and the setup with its profiles.
    /// </summary>
    public required AppSettings AppSettings { get; init; }

    public required ControllerDefinedClientSettings ClientSettings { get; init; }

    public string? HelpUrl { get; init; }

    public required SessionDetailsContract SessionDetails { get; init; }

    public required List<Site> Sites { get; init; }

    public required List<PendingActionContract> PendingActions { get; init; }

    public required AppShortcutStore AppShortcuts { get; init; }

    public bool IsProfileGroup { get; init; }

    public bool? IsSessionFallback { get; init; }

    public bool ProfileSelectionOngoing { get; init; }

    public bool CollectiveFailoverJustCompleted { get; init; }

    public bool HasPendingVersionUpdate { get; init; }

    /// <summary>
    /// The CA fingerprint of the current session's collective.
    /// </summary>
    public string? CurrentCollective { get; init; }

    public static CurrentStateContract From(StatusProvider statusProvider)
    {
        return new CurrentStateContract
        {
            ConnectionStatus = statusProvider.ConnectionStatus,
            Suspended = statusProvider.Suspended,
            AppSettings = statusProvider.AppSettings,
            ClientSettings = statusProvider.ClientSettings,
            HelpUrl = statusProvider.HelpUrl,
            SessionDetails = statusProvider.SessionDetailsHandler.SessionDetails,
            Sites = statusProvider.SessionDetailsHandler.Sites,
            PendingActions = statusProvider.GetPendingConsumerActions().Select(action => new PendingActionContract(action.GetType().Name, action)).ToList(),
            AppShortcuts = statusProvider.AppShortcutStore,
            IsProfileGroup = statusProvider.IsProfileGroup,
            IsSessionFallback = statusProvider.IsSessionFallback(),
            ProfileSelectionOngoing = statusProvider.ProfileSelectionOngoing,
            CollectiveFailoverJustCompleted = statusProvider.CollectiveFailoverJustCompleted,
            HasPendingVersionUpdate = statusProvider.HasPendingVersionUpdate,
            CurrentCollective = statusProvider.CurrentCollective
        };
    }
}

/// <summary>
/// A pending action: its class name (such as AuthenticationLoginAction) and its public members.
/// </summary>
public record PendingActionContract(string Type, object Action);
