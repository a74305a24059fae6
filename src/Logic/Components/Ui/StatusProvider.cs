/*
 * Bridges a UI front end and the client's session, setup, settings and update logic. UI calls
 * arrive as public methods and are forwarded to SetupLogic, the session collection, secure storage
 * or the settings manager. Results flow back out through the events declared here. Most state
 * changes end with SendCurrentState, which raises OnSendCurrentState so the UI can refresh.
 * Per-session objects are reached through the collection's current session, and
 * HandleSessionChanging moves this class's handlers to the incoming session's ActionCenter and
 * SessionDetailsHandler. SessionCollectionLogic is assigned after construction, so every use of it
 * allows for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.Logic.Components.Ui
{
    public class StatusProvider : IActionCenterConsumer
    {
        public readonly AppSettings AppSettings;
        private readonly LogPackageHandler _logPackageHandler;
        private readonly Client.App.Interfaces.ISettingsManager _settingsManager;
        private readonly Client.App.Interfaces.ISecureStorage _secureStorage;
        private readonly Client.DeviceClaims.Interfaces.ISystemInformationProvider _systemInformationProvider;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        /// <summary>
        /// Set when a web profile reload signal arrives while the connection is not idle; Logout
        /// consumes the flag and performs the deferred reload.
        /// </summary>
        private bool _profilesNeedReload;
        private readonly SessionCollection _sessionCollection;
        private SessionCollectionLogic _sessionCollectionLogic;
        
        public event SuspendOrResumeDelegate OnSuspendOrResume;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event SendStoredSettingsDelegate OnSendStoredSettings;
        public event SendToastNotificationDelegate OnSendToastNotification;
        public event SendUiNavigationDelegate OnSendUiNavigation;
        public event SendOsNotificationDelegate OnSendOsNotification;
        public event ShutdownDelegate OnShutdown;
        public event ReadyDelegate OnReady;
        public event SamlLinkDelegate OnSendSamlLink;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event RemoteSessionActivatedDelegate OnSendRemoteSession;
        public event LogoutDelegate OnLogout;
        public event System.Func<Task> OnPendingConsumerActionsUpdatedAsync;
        public event System.Action OnWebStatusUpdated;
        
        public SetupLogic SetupLogic { get; }

        /// <summary>
        /// Can only be assigned from outside. Assigning a non-null instance subscribes this class
        /// to its state, profile-switch, toast, navigation and OS notification events.
        /// </summary>
        public SessionCollectionLogic SessionCollectionLogic
        {
            private get => _sessionCollectionLogic;
            set
            {
                _sessionCollectionLogic = value;
                if (_sessionCollectionLogic != null)
                {
                    _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                    _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
                    // Persists the chosen profile id through the settings manager whenever the
                    // session logic reports a selection.
                    _sessionCollectionLogic.OnProfileSelected += (profileId) => { _settingsManager.Profile = profileId; };
                    _sessionCollectionLogic.OnSendToastNotification += SendToastNotification;
                    _sessionCollectionLogic.OnSendUiNavigation += SendUiNavigation;
                    _sessionCollectionLogic.OnSendOsNotification += SendOsNotification;
                }
            }
        }

        /// <summary>
        /// Returns null rather than false while no session collection logic is assigned, so callers
        /// can tell unknown from not-a-fallback.
        /// </summary>
        public bool? IsSessionFallback()
        {
            return _sessionCollectionLogic?.IsFallbackSession();
        }

        public DateTimeOffset? GetFirstUnavailableAtInGroup()
        {
            return _sessionCollectionLogic?.GetFirstUnavailableAtInGroup();
        }

        /// <summary>
        /// Resolved on every access, so the members built on it follow whichever session the
        /// collection currently holds; it is null when there is none.
        /// </summary>
        private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;
        public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;
        /// <summary>
        /// Returned by AppShortcutStore while there is no session or ActionCenter, so callers get
        /// an object rather than null.
        /// </summary>
        private AppShortcutStore _defaultShortcutStore = new AppShortcutStore();
        public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;
        public void ManuallyTriggeredFallback()
        {
            if (_sessionCollectionLogic != null)
            {
                _sessionCollectionLogic.IsManuallyTriggeredFallback = true;
            }
        }
        /// <summary>
        /// Same pattern for client settings: this default object stands in while no session is
        /// active.
        /// </summary>
        private ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();
        public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;
        public string HelpUrl => CurrentSessionLogic?.HelpUrl;
        
        public bool ShouldAutoLogin { get; set; }
        
        /// <summary>
        /// True only when a session exists, it has a profile, and that profile has a grouping.
        /// </summary>
        public bool IsProfileGroup => CurrentSessionLogic?.Profile?.Grouping != null;
        
        /// <summary>
        /// Default handler used while no session exists; HandleSessionChanging may detach from this
        /// instance when the current session is null.
        /// </summary>
        private SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();
        public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

        /// <summary>
        /// With no session the status reads as Idle, which ReloadWebProfiles treats as permission
        /// to reload immediately.
        /// </summary>
        public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;

        public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

        public string CurrentCollective => CurrentSessionLogic?.Profile?.CaFingerprint;
        
        public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();

        public IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set => _settingsManager.ProfilesControlledByAdminCollectives = value;
        }
        
        /// <summary>
        /// Wires the collaborators. Setup updates push state. Log saving pulls session details
        /// through HandleSaveLogsAsync. A secure storage reload triggers ReloadWebProfiles. Session
        /// changes and profile-switch starts are routed to their handlers.
        /// </summary>
        public StatusProvider(SetupLogic setupLogic,
            LogPackageHandler logPackageHandler,
            Client.App.Interfaces.ISettingsManager settingsManager, 
            Client.App.Interfaces.ISecureStorage secureStorage,
            Client.DeviceClaims.Interfaces.ISystemInformationProvider systemInformationProvider,
            IVersionUpdateLogic versionUpdateLogic,
            AppSettings appSettings,
            SessionCollection sessionCollection)
        {
            SetupLogic = setupLogic;
            _versionUpdateLogic = versionUpdateLogic;
            SetupLogic.OnSetupUpdated += SendCurrentState;

            _logPackageHandler = logPackageHandler;
            _logPackageHandler.OnSaveLogsAsync += HandleSaveLogsAsync;

            _settingsManager = settingsManager;

            _secureStorage = secureStorage;
            _secureStorage.OnReload += ReloadWebProfiles;
            _systemInformationProvider = systemInformationProvider;
            AppSettings = appSettings;
            _sessionCollection = sessionCollection;
            _sessionCollection.OnSessionChanging += HandleSessionChanging;
            _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
        }

        /// <summary>
        /// Gives callers a new empty list instead of null when no ActionCenter is available.
        /// </summary>
        public List<IAction> GetPendingConsumerActions()
        {
            if (ActionCenter != null)
            {
                return ActionCenter.GetPendingConsumerActions();
            }

            return new List<IAction>();
        }

        public IUserAction GetUserActionFromId(string id)
        {
            return ActionCenter?.GetUserActionFromId(id);
        }

        /// <summary>
        /// Records the updating flag in AppSettings and pushes state so the UI reflects it.
        /// </summary>
        public void HandleIsClientUpdatingState(bool isUpdating)
        {
            AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
            SendCurrentState();
        }

        /// <summary>
        /// Stamps the switch start with local time and pushes state; HandleOnFinishProfileSwitch
        /// later replaces the record with Done.
        /// </summary>
        private void HandleOnStartProfileSwitch()
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation()
            {
                SwitchingStatus = ProfileSwitching.Switching, 
                Timestamp = new DateTimeOffset(DateTime.Now)
            };
            SendCurrentState();
        }

        /// <summary>
        /// Only a record still marked Switching moves to Done, so a finish without a matching start
        /// leaves LastProfileSwitch as it was; no state push happens here.
        /// </summary>
        private void HandleOnFinishProfileSwitch()
        {
            if (AppSettings.LastProfileSwitch?.SwitchingStatus == ProfileSwitching.Switching )
            {
                AppSettings.LastProfileSwitch = new SwitchingProfileInformation()
                { 
                    SwitchingStatus = ProfileSwitching.Done, 
                    Timestamp = new DateTimeOffset(DateTime.Now)
                };
            }
        }

        /// <summary>
        /// Handlers are removed from the ActionCenter the collection reports at the time of the
        /// event before they are added to the incoming session's. Each event therefore reaches this
        /// class from one session at a time. Removing a handler that was never added is a no-op in
        /// C#.
        /// </summary>
        private void HandleSessionChanging(ISessionLogic sessionLogic)
        {
            if (ActionCenter != null)
            {
                ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendRemoteSession -= NotifyOnSendRemoteSession;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState;
            }
            
            SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
            // A null session leaves this class detached from all session events until the next
            // change.
            if (sessionLogic == null)
            {
                Log.Info("No session currently in use");
                return;
            }
            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
            // Raised at once so listeners refresh web status for the new session without waiting
            // for its first update.
            OnWebStatusUpdated?.Invoke();
            Log.Debug("Session has been updated");
            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendRemoteSession += NotifyOnSendRemoteSession;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }
        
        /// <summary>
        /// Central push point: most mutating methods here and several forwarded events end by
        /// calling this.
        /// </summary>
        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// Logs out through the session collection logic if assigned, then runs any reload deferred
        /// by ReloadWebProfiles. For example, a signal while Connected sets the flag, and this call
        /// clears it and starts the reload.
        /// </summary>
        public void Logout(bool clearCredentials)
        {
            Log.Debug("Logging out");
            _sessionCollectionLogic?.Logout(clearCredentials, null);
            
            if (_profilesNeedReload)
            {
                _profilesNeedReload = false;
                SetupLogic.ReloadProfilesForWebAsync();
            }
        }

        public async Task SuspendAsync()
        {
            Log.Debug("Suspending");
            // Falling back to Task.CompletedTask lets the await run without session logic; the
            // suspend-or-resume notification and state push happen either way.
            await (SessionCollectionLogic?.SuspendAsync() ?? Task.CompletedTask);
            NotifyOnSuspendOrResume();
        }

        public void Resume()
        {
            Log.Debug("Resuming");
            SessionCollectionLogic?.Resume();
            NotifyOnSuspendOrResume();
        }

        public void Shutdown()
        {
            Log.Debug("Shutting down");
            OnShutdown?.Invoke();
        }

        /// <summary>
        /// A null id is logged and ignored; otherwise the switch is started through SetupLogic, and
        /// its task is not awaited, so this returns before the switch completes.
        /// </summary>
        public void SwitchProfile(string id)
        {
            if (id == null)
            {
                Log.Info("SwitchProfile called with null ID; ignoring.");
                return;
            }

            Log.Debug($"Switch profile {id}");
            SetupLogic.SetProfileAsync(id);
        }

        public void AbortProfileSelection()
        {
            _sessionCollectionLogic?.AbortProfileSelection();
        }

        /// <summary>
        /// Comparing with true maps a missing session logic to false.
        /// </summary>
        public bool ProfileSelectionOngoing => _sessionCollectionLogic?.ProfileSelectionOngoing == true;

        public void MarkCollectiveFailoverPending()
        {
            _sessionCollectionLogic?.MarkFailoverPending();
        }

        /// <summary>
        /// A missing session logic reads as no completed failover.
        /// </summary>
        public bool CollectiveFailoverJustCompleted =>
            _sessionCollectionLogic?.FailoverJustCompleted ?? false;

        public void ClearCollectiveFailoverJustCompleted()
        {
            _sessionCollectionLogic?.ClearFailoverJustCompleted();
        }

        /// <summary>
        /// Order matters: stored settings are restored first, then OnReady and a state push, and
        /// only then is the auto-login flag taken from the parameters.
        /// </summary>
        public async Task ReadyAsync(ReadyParams readyParams)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("NotifyOnReady with '" + readyParams.ToJson() + "'");
            }
            
            Log.Trace("Received ready");
            // A non-empty blob from the UI replaces the secure storage contents. AutoSaml and
            // NoIntroMessage are then re-read from the settings manager into AppSettings.
            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
            {
                Log.Info("Received storage blob from the UI.");
                await _secureStorage.SaveFromBlobAsync(readyParams.StoredSettingsBlob).ConfigureAwait(false);

                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                
                // With the intro message disabled, the portal banner is marked as already shown on
                // the current or default session details.
                if (AppSettings.NoIntroMessage)
                {
                    var sessionDetailsHandler = SessionDetailsHandler;
                    if (sessionDetailsHandler != null)
                    {
                        sessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                    }
                }
            }
            
            OnReady?.Invoke();
            SendCurrentState();
        
            // Assigned after OnReady and the state push, so handlers of those still see the
            // previous value.
            ShouldAutoLogin = readyParams.AutoLogin;
        }

        /// <summary>
        /// Reloads immediately only while idle; otherwise it sets _profilesNeedReload so that
        /// Logout performs the reload later.
        /// </summary>
        public void ReloadWebProfiles()
        {
            Log.Info("Signal received for reloading web profiles.");

            if (ConnectionStatus == ConnectionStatus.Idle)
            {
                SetupLogic.ReloadProfilesForWebAsync();
            }
            else
            {
                _profilesNeedReload = true;
            }
        }
        
        /// <summary>
        /// Requests removal of every profile in the collection through SetupLogic.
        /// </summary>
        public void ClearProfiles()
        {
            foreach(Profile profile in _sessionCollection.Profiles)
            {
                SetupLogic.RemoveProfileAsync(profile);
            }
        }

        public async Task WipeDataAsync()
        {
            Log.Debug("Wiping data");

            // Secure storage is wiped and awaited before the settings manager is wiped.
            await _secureStorage.WipeAsync().ConfigureAwait(false);
            _settingsManager.Wipe();
        }
        
        /// <summary>
        /// Each setter follows the same pattern: update AppSettings, then UpdateSettings persists
        /// the flags and pushes state.
        /// </summary>
        public void SetAutoStart(bool autoStart)
        {
            AppSettings.AutoStart = autoStart;
            UpdateSettings(AppSettings);
        }
        
        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            UpdateSettings(AppSettings);
        }

        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// A null locale is ignored; otherwise the UI language is switched through I18NHelper.
        /// </summary>
        public void SetLocale(string locale)
        {
            if (locale == null)
            {
                Log.Info("SetLocale called with null locale; ignoring.");
                return;
            }
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }
        
        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Locale, OS, device id and browser go to the system information provider; the host is
        /// kept on AppSettings.
        /// </summary>
        public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
        {
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            AppSettings.BrowserHost = host;
        }

        public Task<string> SaveLogsAsync()
        {
            return _logPackageHandler.SaveLogsAsync();
        }
        
        public void PortalIntroductionShown()
        {
            SessionCollectionLogic?.PortalBannerShown();
        }
        
        public void SendStoredSettings(string secureStorageBlob)
        {
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        public void SendToastNotification(bool success, ToastNotificationType notificationType)
        {
            OnSendToastNotification?.Invoke(success, notificationType);
        }
        
        public void SendUiNavigation(UiNavigationType navigationType)
        {
            OnSendUiNavigation?.Invoke(navigationType);
        }
        
        public void SendOsNotification(OsNotificationType notificationType)
        {
            OnSendOsNotification?.Invoke(notificationType);
        }

        /// <summary>
        /// In service mode it returns before persisting or pushing state, so only AppSettings holds
        /// the change. Otherwise it copies four flags into the settings manager.
        /// </summary>
        private void UpdateSettings(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");
            if (_settingsManager.IsService)
            {
                return;
            }
            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;
            
            // Turning pin caching off removes the stored certificate pin of the selected profile,
            // when that profile uses a certificate identity provider.
            if (!settings.PinCaching && _sessionCollection.SelectedProfile?.IdentityProvider is CertificateIdentityProvider identityProvider)
            {
                identityProvider.SecureCertificate?.RemoveCertificatePin();
            }
            SendCurrentState();
        }

        /// <summary>
        /// Marks the client as updating and pushes state before the update starts. On success the
        /// updating flag stays true and any error is cleared. On failure the error is recorded and
        /// updating is reset; for example, a failure with a null ErrorMessage gives HasError true
        /// and ErrorMessage null.
        /// </summary>
        public async Task<(bool Success, ErrorMessage ErrorMessage)> StartUpdatingAsync()
        {
            AppSettings.UpdateClientData.IsClientUpdating = true;
            SendCurrentState();
            var result = await _versionUpdateLogic.StartUpdatingAsync();
            var success = result.Success;
            var errorMessage = result.ErrorMessage;
            if (success)
            {
                AppSettings.UpdateClientData.HasError = false;
                AppSettings.UpdateClientData.ErrorMessage = null;
            }
            else
            {
                AppSettings.UpdateClientData.HasError = true;
                AppSettings.UpdateClientData.ErrorMessage = errorMessage?.Message;
                AppSettings.UpdateClientData.IsClientUpdating = false;
            }
            SendCurrentState();
            return (Success: success, ErrorMessage: errorMessage);
        }

        /// <summary>
        /// Shared tail of suspend and resume: raises the event, then pushes state.
        /// </summary>
        private void NotifyOnSuspendOrResume()
        {
            Log.Trace();
            OnSuspendOrResume?.Invoke();
            SendCurrentState();
        }
        
        /// <summary>
        /// Returns early, without a state push, when either argument is null; otherwise the outcome
        /// always ends in SendCurrentState.
        /// </summary>
        public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
        {
            Log.Trace("[NotifyOnProfileConfigurationReceived]");
            // Null value means no new configuration was returned -> just continue
            if (profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
                return;
            }

            if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }
            
            // Requesting direct application also turns on auto-login before the configuration is
            // handled.
            if (applyProfilesDirectly)
            {
                ShouldAutoLogin = true;
            }
            
            // A true result registers a user action whose callback applies the configurations
            // saved on disk. A false result removes any such pending action. Both steps are
            // skipped while SessionCollectionLogic is null.
            if (await SetupLogic.HandleProfileConfigurationAsync(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly).ConfigureAwait(false))
            {
                if (SessionCollectionLogic != null)
                {
                    await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(async () =>
                    {
                        await SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
                    });
                }
            }
            else
            {
                if (SessionCollectionLogic != null)
                {
                    await SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
                }
            }

            SendCurrentState();
        }

        /// <summary>
        /// Runs the async subscribers through AsyncEvent.InvokeAsync and pushes state only after
        /// that completes.
        /// </summary>
        private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
           await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
           SendCurrentState();
        }

        /// <summary>
        /// Without an instance, only the first subscriber receives the link, via DynamicInvoke with
        /// a null instance; with an instance every subscriber is invoked.
        /// </summary>
        private void NotifyOnSendSamlLink(string url, Guid? instance)
        {
            Log.Trace();
            if (instance == null)
            {
                OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, default(Guid?));
                return;
            }

            OnSendSamlLink?.Invoke(url, instance);
        }

        private void NotifyOnWebStatusUpdated()
        {
            OnWebStatusUpdated?.Invoke();
        }

        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace();
            OnSendWeblink?.Invoke(url);
        }

        private void NotifyOnSendRemoteSession(RemoteSessionLaunchInfo info, Guid? instance)
        {
            Log.Trace();
            OnSendRemoteSession?.Invoke(info, instance);
        }

        /// <summary>
        /// Log-saving callback: when a session exists it writes that session's extra details into
        /// the given temp directory, then returns the shortcut store, which is the default store if
        /// there is no session.
        /// </summary>
        private async Task<AppShortcutStore> HandleSaveLogsAsync(string systemTempDir)
        {
            if (CurrentSessionLogic != null)
            {
                await CurrentSessionLogic.LogExtraInfoAsync(systemTempDir).ConfigureAwait(false);
            }
            return AppShortcutStore;
        }
    }
}
