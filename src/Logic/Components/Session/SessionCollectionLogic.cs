/*
 * Runs the per-profile session logics held in a shared SessionCollection. Each ProcessAsync call
 * first drains the collection's queued removals, additions and selections, then picks the
 * highest-prioritized profile if no session is current, and finally runs idle handling and the
 * current session. A switch suspends a logged-in current session, finds or creates the session
 * logics for the target profile's group and lets that group pick one under a cancellable token. In
 * its finally block it raises state, profile and notification events and consumes the failover and
 * manual-fallback flags.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Extensions;
using Shared.Client.Logic.Factory;
using Log = Shared.Debug.Log;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Interfaces.Ui;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Session;

public class SessionCollectionLogic : IAsyncDisposable
{
    public event Action? OnSendCurrentState;
    public event FinishProfileSwitchDelegate? OnFinishProfileSwitch;
    public event Action<string>? OnProfileSelected;
    public event Action<bool, ToastNotificationType>? OnSendToastNotification;
    public event Action<UiNavigationType>? OnSendUiNavigation;
    public event Action<OsNotificationType>? OnSendOsNotification;


    private readonly SessionLogicFactory _sessionLogicFactory;
    private readonly SessionCollection _sessionCollection;

    private readonly IClientIdleLogic _idleLogic;

    public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory,
                                  SessionCollection sessionCollection, 
                                  IClientIdleLogic idleLogic)
    {
        _sessionLogicFactory = sessionLogicFactory;
        _sessionCollection = sessionCollection;
        _idleLogic = idleLogic;
    }

    private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;
    private ISessionLogic? CurrentSessionLogic
    {
        get => _sessionCollection.CurrentSessionLogic;
        set => _sessionCollection.CurrentSessionLogic = value;
    }

    /// <summary>
    /// Exists only while ProcessSwitchSessionAsync is selecting and is null otherwise, so
    /// AbortProfileSelection has no effect outside a switch.
    /// </summary>
    private CancellationTokenSource? _profileSelectionCts;

    /// <summary>
    /// Set by MarkFailoverPending and cleared at the end of every switch, so a pending failover
    /// applies to the next switch only.
    /// </summary>
    private bool _failoverPending;
    /// <summary>
    /// Becomes true only when a switch ran with failover pending and actually changed the profile;
    /// it stays true until ClearFailoverJustCompleted is called.
    /// </summary>
    private bool _failoverJustCompleted;

    public void MarkFailoverPending() => _failoverPending = true;
    public bool FailoverJustCompleted => _failoverJustCompleted;
    public void ClearFailoverJustCompleted() => _failoverJustCompleted = false;

    public void AbortProfileSelection() => _profileSelectionCts?.Cancel();
    /// <summary>
    /// With no token source the first comparison is null == false, which is false, so outside a
    /// switch only queued selections make this true.
    /// </summary>
    public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false || _sessionCollection.HasQueuedSessionSelections();
    /// <summary>
    /// Weight 0 marks a fallback profile; a missing profile or grouping yields false.
    /// </summary>
    public bool IsFallbackSession() => CurrentSessionLogic?.Profile?.Grouping?.Weight == 0;

    /// <summary>
    /// Read by ManualTriggerCheck and reset to false at the end of every switch.
    /// </summary>
    public bool IsManuallyTriggeredFallback { get; set; }

    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        // Returns DateTimeOffset.MinValue when there is no current profile or its group cannot be
        // found; otherwise it returns the earliest UnavailableAt among the group's sessions.
        if (CurrentSessionLogic?.Profile == null || !_sessionCollection.TryGetSessionLogics(CurrentSessionLogic.Profile, 
                                                                                            out var sessionLogicsInGroup))
            return DateTimeOffset.MinValue;

        return sessionLogicsInGroup.Min(s => s.UnavailableAt);
    }

    public async Task<bool> ProcessAsync(Time currentTime)
    {
        // Removals are drained first because removing the current session queues a new selection,
        // which the selection loop below then handles in this same call. Each loop also stops
        // early if it dequeues a null item.
        while (_sessionCollection.TryDequeueSessionRemoval(out var session) && session != null)
        {
            await RemoveSessionAsync(session).ConfigureAwait(false);
        }

        while (_sessionCollection.TryDequeueSessionAddition(out var profileToAdd) && profileToAdd!= null)
        {
            await CreateSessionLogicAsync(profileToAdd);
        }
        while (_sessionCollection.TryDequeueSessionSelection(out var profileToSelect) && profileToSelect!= null)
        {
            await ProcessSwitchSessionAsync(currentTime, profileToSelect);
        }

        // Covers startup and the case where every queued selection left no session current.
        if (CurrentSessionLogic == null)
        {
            var prioritizedProfile = _sessionCollection.GetFirstPrioritizedProfile();
            if (prioritizedProfile != null)
            {
                Log.Info($"No current session logic, selecting the highest prioritized profile.");
                await ProcessSwitchSessionAsync(currentTime, prioritizedProfile);
            }
        }

        // False tells the caller that no session could be made current this tick.
        if (CurrentSessionLogic == null)
            return false;

        // Idle logic sees every session, but only the current session is processed.
        await _idleLogic.ProcessAsync(currentTime, SessionLogics);
        await CurrentSessionLogic.ProcessAsync(currentTime);

        return true;
    }

    private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
    {
        Log.Info($"Switching to {profile.ToLogString()}");
        _profileSelectionCts = new CancellationTokenSource();

        // ProfileSelectionOngoing already reports true when this fires.
        OnSendCurrentState?.Invoke();

        // Captured before selection overwrites CurrentSessionLogic; the finally block compares
        // against these for events, failover and toasts.
        Profile? previousProfile = CurrentSessionLogic?.Profile;
        ISessionLogic? lastSessionLogic = CurrentSessionLogic;

        // Only a logged-in session is suspended, and it gets one processing pass at the current
        // time before the new session is selected.
        if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
        {
            Log.Info($"Suspending the previous {CurrentSessionLogic.Profile?.ToLogString()}");
            await CurrentSessionLogic.SuspendAsync(false);
            await CurrentSessionLogic.ProcessAsync(currentTime);
        }

        var sessionLogics = await FindOrCreateSessionLogicsAsync(profile);

        try
        {
            // The assignment happens only if selection completes, so on cancellation
            // CurrentSessionLogic still holds the previous session.
            CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(currentTime.ToDateTimeOffset(),
                                                                              _profileSelectionCts.Token);
        }
        catch (OperationCanceledException)
        {
            Log.Info($"Profile selection was aborted by user. Keeping the previous profile.");
            if (CurrentSessionLogic == null)
            {
                // With no previous session to keep, one is picked from the group by weight using a
                // fresh Random.
                Log.Info("No previous profile. Selecting profile in group.");
                CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random(), null);
            }

            CurrentSessionLogic?.ActionCenter.ResetLoginActionProcessing();
        }
        finally
        {
            // Disposed and cleared on every path, so ProfileSelectionOngoing falls back to
            // checking queued selections.
            _profileSelectionCts.Dispose();
            _profileSelectionCts = null;

            if (CurrentSessionLogic?.Profile?.ExtractedId != null)
                OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);

            // Compares ExtractedId values, so two null ids count as the same. For example,
            // switching from A to B gives true, while a cancelled selection that keeps A gives
            // false.
            var profileIdDifferentToPrevious = CurrentSessionLogic?.Profile?.ExtractedId != lastSessionLogic?.Profile?.ExtractedId;
            if (profileIdDifferentToPrevious)
            {
                // A license-expired message survives a profile change; other login error messages
                // are cleared.
                if (CurrentSessionLogic?.IsLicenseExpiredErrorMessage() == false)
                {
                    CurrentSessionLogic?.ClearLoginErrorMessage();
                }
            }
            
            // Failover counts as completed only if a different profile ended up current; the old
            // session's login action processing is then reset.
            if (_failoverPending && profileIdDifferentToPrevious && CurrentSessionLogic != null)
            {
                _failoverJustCompleted = true;
                lastSessionLogic?.ActionCenter.ResetLoginActionProcessing();
            }

            _failoverPending = false;

            CurrentSessionLogic?.ResetAllSitesDownTimeStamp();
            OnFinishProfileSwitch?.Invoke();
            OnSendCurrentState?.Invoke();

            // Both checks need the previous profile and read IsManuallyTriggeredFallback before
            // the next line clears it.
            OnConnectionLost(previousProfile);
            ManualTriggerCheck(previousProfile);
            IsManuallyTriggeredFallback = false;
        }

        // Runs after the finally block, so a session suspended above and then reselected, for
        // example when a cancelled selection keeps it, is resumed here.
        if (CurrentSessionLogic?.IsSuspended == true)
        {
            Log.Info($"Resuming {CurrentSessionLogic.Profile?.ToLogString()}.");
            CurrentSessionLogic.Resume();
        }

        Log.Info($"Switched to {CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]"}.");
    }
    
    /// <summary>
    /// Shows the connection-lost screen and OS notification only for an automatic drop inside one
    /// group from a positive-weight profile to one with weight 0 or less, when the new session is
    /// not logged in and no automatic login is in progress.
    /// </summary>
    private void OnConnectionLost(Profile? prevProfile)
    {
        if (CurrentSessionLogic?.Profile?.Grouping == null || prevProfile?.Grouping == null)
            return;
        
        // Different profiles and same group == automatic switch.
        if (prevProfile.ExtractedId == CurrentSessionLogic.Profile.ExtractedId)
            return;
        if (prevProfile.Grouping.GroupId != CurrentSessionLogic.Profile.Grouping.GroupId)
            return;
        // Weight non-zero means the new profile is not a fallback.
        if (CurrentSessionLogic.Profile.Grouping.Weight > 0)
            return;
        // Weight non-zero means the previous profile was not a fallback.
        if (prevProfile.Grouping.Weight <= 0)
            return;
        
        if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
            return;

        // The pending action list may be null, in which case loginAction is null and the event is
        // raised.
        var loginAction = CurrentSessionLogic?.ActionCenter
            .GetPendingConsumerActions()
            ?.FindFirstLoginAction();
        
        if (loginAction is AuthenticationLoginAction { AutoLoginOngoing: true })
            return;

        OnSendUiNavigation?.Invoke(UiNavigationType.ConnectionLost);
        OnSendOsNotification?.Invoke(OsNotificationType.ConnectionLost);
    }

    /// <summary>
    /// Raises toasts only for a manually triggered fallback. A switch from weight 0 to a positive
    /// weight reports switched-to-normal if logged in and failed otherwise; staying at weight 0
    /// reports failure; other combinations raise nothing.
    /// </summary>
    private void ManualTriggerCheck(Profile? prevProfile)
    {
        if (!IsManuallyTriggeredFallback)
            return;
        if (CurrentSessionLogic?.Profile?.ExtractedId == null || prevProfile == null)
            return;

        // These are nullable, so a missing grouping makes every comparison below false and no
        // toast is raised.
        var currWeight = CurrentSessionLogic.Profile.Grouping?.Weight;
        var prevWeight = prevProfile.Grouping?.Weight;
        
        // Weight 0 == fallback. Non-zero weight profiles are not shown as fallbacks
        if (CurrentSessionLogic.Profile.ExtractedId == prevProfile.ExtractedId && currWeight > 0)
            return;
        
        if (prevWeight == 0 && currWeight > 0)
        {
            OnSendToastNotification?.Invoke(true,
                CurrentSessionLogic.ConnectionStatus.IsLoggedIn()
                    ? ToastNotificationType.ProfileSwitchedToNormal
                    : ToastNotificationType.ProfileSwitchFailed);
            return;
        }
        
        if (currWeight == 0 && prevWeight == 0)
        {
            OnSendToastNotification?.Invoke(false, ToastNotificationType.ProfileSwitchFailed);
        }
    }

    /// <summary>
    /// Returns the group's existing logics, or a one-element list holding a newly created logic.
    /// </summary>
    private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
    {
        if (!_sessionCollection.TryGetSessionLogics(profile, out var foundLogics))
        {
            var createdLogic = await CreateSessionLogicAsync(profile);
            if (createdLogic != null)
                foundLogics = [createdLogic];
        }

        return foundLogics!;
    }

    private void AddSessionLogic(ISessionLogic sessionLogic)
    {
        // Skips logics without a profile, as well as profiles that already have a session, so the
        // list never gets a second session for one profile.
        if (sessionLogic.Profile == null || _sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
            return;

        SessionLogics.Add(sessionLogic);
    }

    private async Task<ISessionLogic?> CreateSessionLogicAsync(Profile profile)
    {
        // Returning the existing session keeps queued additions and FindOrCreateSessionLogicsAsync
        // from creating duplicates.
        if (_sessionCollection.TryGetSessionLogic(profile, out var existingSession))
        {
            Log.Warn($"Session for {profile.ToLogString()} already exists ");
            return existingSession;
        }

        Log.Info($"Creating session for {profile.ToLogString()}.");
        var sessionLogic = await _sessionLogicFactory.CreateAsync(profile);
        AddSessionLogic(sessionLogic);
        return sessionLogic;
    }

    private async Task RemoveSessionAsync(ISessionLogic session)
    {
        Log.Info($"Removing session {session.Profile?.ToLogString()}.");

        // A session that is not in the list is neither disposed nor announced.
        if (!SessionLogics.Remove(session))
        {
            Log.Info("Could not find the session.");
            return;
        }

        // Removing the current session clears it and queues a new selection, which ProcessAsync
        // drains in the same call because removals run first.
        if (session == CurrentSessionLogic)
        {
            CurrentSessionLogic = null;
            _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
        }

        // Disposed only after it has been unlinked from the list and from CurrentSessionLogic.
        await session.DisposeAsync().ConfigureAwait(false);

        OnSendCurrentState?.Invoke();
    }

    public async Task SuspendAsync()
    {
        if (CurrentSessionLogic is not null)
        {
            await CurrentSessionLogic.SuspendAsync(false);
        }
    }

    public void Resume()
    {
        CurrentSessionLogic?.Resume();
    }

    /// <summary>
    /// Logs out every logged-in session in the current profile's group; OnFinishProfileSwitch is
    /// raised on every path, including the early returns.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage)
    {
        if (CurrentSessionLogic?.Profile == null)
        {
            Log.Warn($"No session logics found for the current profile.");
            OnFinishProfileSwitch?.Invoke();
            return;
        }
        if (CurrentSessionLogic?.Profile == null)
        {
            Log.Warn($"No session logics profile found.");
            OnFinishProfileSwitch?.Invoke();
            return;
        }

        if (!_sessionCollection.TryGetSessionLogics(CurrentSessionLogic.Profile, out var foundLogics))
        {
            Log.Warn($"No session logics found for the current profile.");
            OnFinishProfileSwitch?.Invoke();
            return;
        }

        foreach (var logic in foundLogics)
        {
            if (logic.ConnectionStatus.IsLoggedIn())
            {
                logic.Logout(removeCredentials, errorMessage);
            }
        }

        OnFinishProfileSwitch?.Invoke();
    }

    public void PortalBannerShown()
    {
        CurrentSessionLogic?.PortalBannerShown();
    }

    public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
    {
        // With no current session the call completes without running applyProfileConfiguration.
        await (CurrentSessionLogic?.HandleProfileConfigurationChangedAsync(applyProfileConfiguration) ?? Task.CompletedTask);
    }

    public async Task RemoveProfileConfigurationUserActionAsync()
    {
        if (CurrentSessionLogic != null)
        {
            // Aborts only pending user actions of type ProfileConfigurationUpdateAction.
            await CurrentSessionLogic.AbortPendingUserActionsAsync(typeof(ProfileConfigurationUpdateAction)).ConfigureAwait(false); 
        }
    }
    
    public async ValueTask DisposeAsync()
    {
        // Disposal is delegated to the collection, which clears its sessions.
        await _sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
    }
}
