/*
 * Serializes every change to a client's profile setup through one queue of async steps, and
 * ProcessAsync drains that queue in order. Public methods only enqueue work and return at once.
 * The ones that hand back a Task complete it from inside their step, and cancel it if a web reload
 * drops that step. Steps cover loading stored profiles, creating profiles from defaults or a URL,
 * and applying profile configurations pushed by an admin collective. In service or web mode, an
 * empty queue re-enqueues profile retrieval once the retry timer is due.
 */
using System.Collections.Concurrent;
using System.Data;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Resources;


namespace Shared.Client.Logic.Components.Setup
{
    public class SetupLogic
    {
        /// <summary>
        /// Pending setup steps, run one at a time by ProcessAsync. Steps can enqueue more steps,
        /// and those run in the same drain pass.
        /// </summary>
        private readonly ConcurrentQueue<Func<Task>> _taskProcessingQueue = new ConcurrentQueue<Func<Task>>();
        private readonly Setup _currentSetup;
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// Can return null; each caller then stores profiles without an identity provider or CA
        /// certificate.
        /// </summary>
        private readonly Func<Controller.Interfaces.IControllerLoginApi> _controllerLoginApiFactory;
        /// <summary>
        /// Paces the headless re-retrieval in ProcessAsync. It is restarted by every retrieval and
        /// reset to default after a profile is created.
        /// </summary>
        private readonly RetryTimer _headlessRetryTimer;
        /// <summary>
        /// Cancelled when a web reload drops the queued steps, so their returned tasks end too.
        /// </summary>
        private CancellationTokenSource _droppedSteps = new();
        /// <summary>
        /// Raised before a change is queued, or just after for
        /// ApplyProfileConfigurationsFromDiskAsync, so listeners can show that an update is
        /// pending.
        /// </summary>
        public event Action? OnSetupWillBeUpdated;
        /// <summary>
        /// Raised by ProcessAsync after each completed step, and once more when Loading is cleared.
        /// </summary>
        public event SetupUpdated? OnSetupUpdated;
        public event InitializeSetupResult? OnInitializeSetupResult;

        /// <summary>
        /// Set once stored defaults are found to migrate into profiles. It is never reset here.
        /// </summary>
        public bool WillMigrate { get; private set; } = false;

        public SetupLogic(Setup setup, ISettingsManager settingsManager,
            Func<Controller.Interfaces.IControllerLoginApi> controllerLoginApiFactory)
        {
            _currentSetup = setup;
            _settingsManager = settingsManager;
            _controllerLoginApiFactory = controllerLoginApiFactory;
            // The timer is created in the Due state and runs between 1 and 30 seconds.
            _headlessRetryTimer = new RetryTimerIncreasing(TimePassed.FromSeconds(1), TimePassed.FromSeconds(30), RetryTimer.TimerState.Due);
            // Only queues the first retrieval; nothing is loaded until ProcessAsync is called. No
            // handler can be attached yet, so the event raised inside it reaches no one.
            RetrieveSetupAsync();
        }

        /// <summary>
        /// Despite the name, this is void: it enqueues one retrieval step and returns.
        /// </summary>
        public void RetrieveSetupAsync()
        {
            _taskProcessingQueue.Enqueue(async () =>
            {
                // Restarts the retry timer at the start of each headless retrieval, so repeated
                // retrievals are spaced by the timer.
                if (_settingsManager.IsService || _settingsManager.IsWeb) _headlessRetryTimer.Start(Time.GetTimeInSecondsSinceStart());
                // Pending collective configurations on disk are applied before preloading, so the
                // preload sees their results.
                await ApplyProfileConfigurationsFromDiskCoreAsync().ConfigureAwait(false);
                await _currentSetup.PreloadAsync().ConfigureAwait(false);
                // Ids can be null, because the profile list and ExtractedId are both nullable.
                var storedProfiles = _currentSetup.Profiles.Select(p => p?.ExtractedId).ToList();
                var selectedProfile = _settingsManager.Profile;

                if (storedProfiles.Count == 0)
                {
                    Log.Info("No profiles found. Checking stored setup.");
                    // With nothing stored, the setup is built from the default profiles and
                    // controller URL in settings.
                    await InitializeSetupAsync().ConfigureAwait(false);
                }
                else
                {
                    // If the saved selection is not among the stored ids, the first stored id
                    // becomes the selection and is written back to settings.
                    if (!storedProfiles.Contains(selectedProfile))
                    {
                        var newProfile = storedProfiles.First();
                        _settingsManager.Profile = newProfile;
                        selectedProfile = newProfile;
                    }

                    // Reached when the first stored id is itself null; the selection is then left
                    // unset.
                    if (selectedProfile == null)
                    {
                        Log.Warn("Selected profile is null. Cannot set null profile.");
                    }
                    else
                    {
                        await _currentSetup.SetProfileAsync(selectedProfile).ConfigureAwait(false);
                    }
                }
            });
            OnSetupWillBeUpdated?.Invoke();
        }

        /// <summary>
        /// Turns the configured default profile URLs plus the controller URL into stored profiles.
        /// The outcome is always reported through OnInitializeSetupResult.
        /// </summary>
        private async Task InitializeSetupAsync()
        {
            // Cleared first so that only errors from this run are reported.
            _currentSetup.ErrorMessage = null;
            var defaultProfiles = _settingsManager.DefaultProfiles ?? [];
            var defaultUrl = _settingsManager.ControllerUrl?.ToString();
            // Order is the defaults, then the controller URL. For defaults a and b and URL c,
            // profiles are created a, b, c. CheckProfile drops invalid entries and records their
            // error.
            var profilesToSetup = defaultProfiles.Append(defaultUrl)
                .Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x!))
                .ToList();

            if (!profilesToSetup.Any())
            {
                Log.Info("No setup is stored.");
                // Something was configured but none of it was valid. The error CheckProfile
                // recorded is kept; the generic invalid-URL message is used only if none was
                // recorded.
                if (defaultProfiles.Any() || !string.IsNullOrEmpty(defaultUrl))
                {
                    _currentSetup.ErrorMessage ??= DisplayMessages.InvalidControllerUrl;
                    OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
                }
                else
                {
                    OnInitializeSetupResult?.Invoke("No profiles configured.");
                }
                
                return;
            }

            Log.Info("Found stored default profile(s).");
            WillMigrate = true;
            var profiles = new List<Profile>();
            // Each URL is tried separately. A failure that raises ErrorMessageException records
            // its message and the loop continues, so the last such message wins. Any other
            // exception ends the whole step.
            foreach (var profileUrl in profilesToSetup)
            {
                try
                {
                    var profile = await CreateProfileAsync(profileUrl!).ConfigureAwait(false);
                    profiles.Add(profile);
                }
                catch (ErrorMessageException e)
                {
                    _currentSetup.ErrorMessage = e.ErrorMessage.Message;
                }
            }

            if (profiles.Count > 0)
            {
                await _currentSetup.PreloadAsync().ConfigureAwait(false);
                // Prefers the profile whose id matches the saved selection, otherwise the last one
                // created. In the a, b, c example with no match, c's profile is selected.
                var profile = profiles.Find(profile => profile.ExtractedId == _settingsManager.Profile)
                              ?? profiles.Last();
                _currentSetup.SetProfile(profile);
            }

            // The result can carry an error even though some profiles were created, because
            // rejected or failed entries still set ErrorMessage.
            OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
        }

        /// <summary>
        /// Validates a URL against the admin-controlled collectives in settings. On failure it
        /// logs, stores the user-facing error on the setup and returns false, without throwing.
        /// </summary>
        private bool CheckProfile(string url)
        {
            try
            {
                _ = UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives, out var _);
            }
            catch (UrlException e)
            {
                if (e.UserFriendlyError == DisplayMessages.ProfilesControlledByAdmin)
                    Log.Warn("Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the configurator tool to re-claim control.");
                else Log.Warn(e.Message);

                _currentSetup.ErrorMessage = e.UserFriendlyError;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The returned task completes when ProcessAsync runs the step. It is cancelled instead if
        /// ReloadProfilesForWebAsync drops the step first.
        /// </summary>
        public Task AcceptUserApprovalAsync()
        {
            OnSetupWillBeUpdated?.Invoke();
            var completionSource = new TaskCompletionSource();
            // Registers on the token current at call time; a later reload replaces the source but
            // still cancels this one.
            _droppedSteps.Token.Register(() => completionSource.TrySetCanceled());
            _taskProcessingQueue.Enqueue(() =>
            {
                _currentSetup.AcceptUserApproval();
                completionSource.TrySetResult();
                return Task.CompletedTask;
            });
            return completionSource.Task;
        }

        public Task<Profile?> FindProfileAsync(Uri controllerUrl, string? identityProviderName)
        {
            return _currentSetup.FindProfileAsync(controllerUrl, identityProviderName);
        }

        public async Task<IList<Profile>> ListProfilesAsync()
        {
            return await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Creates, selects and synchronizes a profile in one queued step. Its outcome reaches the
        /// caller only through the returned task.
        /// </summary>
        public Task<Profile> CreateNewProfileAsync(string url)
        {
            OnSetupWillBeUpdated?.Invoke();
            var completionSource = new TaskCompletionSource<Profile>();
            _droppedSteps.Token.Register(() => completionSource.TrySetCanceled());
            _taskProcessingQueue.Enqueue(async () =>
            {
                try
                {
                    var profile = await CreateProfileAsync(url).ConfigureAwait(false);
                    _currentSetup.SetProfile(profile);
                    _currentSetup.SynchronizeProfile(profile);
                    completionSource.TrySetResult(profile);
                }
                catch (Exception e)
                {
                    // The exception goes to the returned task and is not rethrown, so ProcessAsync
                    // keeps draining after a failed creation.
                    completionSource.TrySetException(e);
                }
            });
            return completionSource.Task;
        }

        /// <summary>
        /// Validates the URL, asks the controller for its identity provider and CA data, then
        /// stores the profile. URL errors surface as ErrorMessageException with the user-facing
        /// text.
        /// </summary>
        private async Task<Profile> CreateProfileAsync(string url)
        {
            Log.Info("Creating a profile.");
            try
            {
                var stored = await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false);
                // Collects the distinct non-empty ConfiguringCollective values of stored profiles.
                // Validation here uses these, not the settings list that CheckProfile uses.
                var configuringCollectiveList = stored.Select(x => x?.ConfiguringCollective).Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).Distinct().ToList();
                var controllerUrl = UrlFormatter.ValidateControllerUrl(url, configuringCollectiveList, out var urlConfig);
                var controllerUrlWithSpa = new ControllerUrl(controllerUrl, urlConfig.Spa);
                // The login API is disposed when this method leaves, on success or failure.
                using var controllerLoginApi = _controllerLoginApiFactory();
                // With no login API the profile is stored without identity provider or CA
                // certificate.
                var (identityProvider, caCertificate, nextCaFingerprint) = (null as IdentityProviders.IdentityProvider, null as string, null as string);
                if (controllerLoginApi != null)
                {
                    // Without an identity provider name the controller is not contacted, and the
                    // profile is stored with no provider or certificate.
                    if (urlConfig.IdentityProviderName == null)
                    {
                        Log.Warn("URL config identity provider name is null. Cannot initialize controller.");
                    }
                    else
                    {
                        (identityProvider, caCertificate, nextCaFingerprint) = await controllerLoginApi
                            .InitializeControllerAsync(controllerUrlWithSpa, urlConfig.CaFingerprint, urlConfig.IdentityProviderName, urlConfig.NextCaFingerprint).ConfigureAwait(false);
                    }
                }

                // Without an explicit profile name the id is host plus "-" plus provider name.
                // Host h with provider x gives "h-x", and with no provider it gives "h-".
                var profileId = urlConfig.ProfileName ?? controllerUrl.Host + "-" + identityProvider?.Name;
                // A next CA fingerprint returned by the controller takes precedence over the one
                // in the URL.
                var profile = new Profile(profileId, controllerUrlWithSpa, nextCaFingerprint ?? urlConfig.CaFingerprint, identityProvider) { Grouping = urlConfig.Grouping };
                await _currentSetup.StoreProfileAsync(profile, caCertificate).ConfigureAwait(false);
                // A successful creation restarts the headless retry pacing from its default.
                _headlessRetryTimer.ResetToDefault();
                return profile;
            }
            catch (UrlException ex)
            {
                Log.Info(ex.Message);
                throw new ErrorMessageException(ex.UserFriendlyError);
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to create profile: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Queues a re-application of configurations stored on disk. Unlike the other queuing
        /// methods, it raises OnSetupWillBeUpdated after enqueuing.
        /// </summary>
        public Task ApplyProfileConfigurationsFromDiskAsync()
        {
            var completionSource = new TaskCompletionSource();
            _droppedSteps.Token.Register(() => completionSource.TrySetCanceled());
            _taskProcessingQueue.Enqueue(async () =>
            {
                try
                {
                    await ApplyProfileConfigurationsFromDiskCoreAsync().ConfigureAwait(false);
                    completionSource.TrySetResult();
                }
                catch (Exception e)
                {
                    // Per-collective failures are caught inside the core method, so errors here
                    // come from reading, deleting or re-storing the stored configurations.
                    Log.Error($"Failed to apply profile configuration: {e.Message}");
                    completionSource.TrySetException(e);
                }
            });
            OnSetupWillBeUpdated?.Invoke();
            return completionSource.Task;
        }

        private async Task ApplyProfileConfigurationsFromDiskCoreAsync()
        {
            // Reading also deletes the configurations, so each one is applied at most once per
            // call unless it is stored again below.
            var configuringCollectives = await _currentSetup.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false);
            foreach (var (configuringCollectiveIdentifier, profiles) in configuringCollectives)
            {
                try
                {
                    await ApplyProfileConfigurationCoreAsync(profiles.ToProfileConfigurations(), configuringCollectiveIdentifier).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to apply profile configuration: {e.Message}");
                    // Stored again, so a failed configuration is retried rather than lost.
                    await _currentSetup.StoreProfileConfigurationAsync(configuringCollectiveIdentifier, profiles).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Handles a profile configuration received from a collective. It returns true only when
        /// changes were stored for later and the configuration is not marked Silent.
        /// </summary>
        public async Task<bool> HandleProfileConfigurationAsync(
            Controller.Contracts.ProfileSettingsContract profileSettings,
            ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
            bool applyProfilesDirectly)
        {
            // The collective gave up control. Its fingerprint is removed from stored profiles and
            // from the admin-controlled list in settings.
            if (!profileSettings.ControlledByAdmin)
            {
                await _currentSetup.RemoveConfiguringCollectiveForCaFingerprintAsync(configuringCollectiveIdentifier.CaFingerprint).ConfigureAwait(false);
                _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives?.RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint) as List<string>;
                return false;
            }

            var configuredProfiles = profileSettings.Profiles.ToProfileConfigurations();
            var storedProfiles = _currentSetup.Profiles;

            try
            {
                // Any of four kinds of difference counts as a change: new profiles, profiles to
                // update, user-added profiles, or profiles to remove.
                var profilesHaveChanges =
                    configuredProfiles.SelectNewProfiles(storedProfiles).Any()
                    || configuredProfiles.SelectProfilesToBeUpdated(storedProfiles, configuringCollectiveIdentifier.CaFingerprint).Any()
                    || storedProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any()
                    || storedProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).Any();

                if (profilesHaveChanges)
                {
                    if (applyProfilesDirectly)
                    {
                        // Awaits a queued step, so this call only finishes after ProcessAsync has
                        // run that step.
                        await ApplyProfileConfigurationAsync(configuredProfiles, configuringCollectiveIdentifier).ConfigureAwait(false);
                    }
                    else
                    {
                        // The raw contract profiles are stored so that a later
                        // ApplyProfileConfigurationsFromDiskAsync can apply them.
                        await _currentSetup.StoreProfileConfigurationAsync(configuringCollectiveIdentifier, profileSettings.Profiles).ConfigureAwait(false);
                        return !profileSettings.Silent;
                    }
                }
                else
                {
                    // Nothing differs, so any configurations still pending are discarded.
                    await _currentSetup.DeleteProfileConfigurationsAsync().ConfigureAwait(false);
                }
            }
            catch (ArgumentException e)
            {
                // Only ArgumentException is absorbed here; other exceptions reach the caller.
                Log.Error($"Failed to receive profile configuration: {e.Message}");
            }

            return false;
        }

        private Task ApplyProfileConfigurationAsync(
            List<ProfileConfiguration> configuredProfiles,
            ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
        {
            OnSetupWillBeUpdated?.Invoke();
            var completionSource = new TaskCompletionSource();
            _droppedSteps.Token.Register(() => completionSource.TrySetCanceled());
            _taskProcessingQueue.Enqueue(async () =>
            {
                try
                {
                    await ApplyProfileConfigurationCompletableAsync(configuredProfiles, configuringCollectiveIdentifier, completionSource).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    completionSource.TrySetException(e);
                    // The rethrow lets the exception escape ProcessAsync. Steps still queued
                    // behind this one then wait for the next ProcessAsync call. A second
                    // TrySetException on the same source has no effect.
                    throw;
                }
            });
            return completionSource.Task;
        }

        private async Task ApplyProfileConfigurationCompletableAsync(
            List<ProfileConfiguration> configuredProfiles,
            ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
            TaskCompletionSource completionSource)
        {
            try
            {
                await ApplyProfileConfigurationCoreAsync(configuredProfiles, configuringCollectiveIdentifier).ConfigureAwait(false);
                completionSource.TrySetResult();
            }
            catch (Exception e)
            {
                completionSource.TrySetException(e);
                throw;
            }
        }

        /// <summary>
        /// Reconciles stored profiles with one collective's configuration, and records that
        /// collective as controlling profiles in settings.
        /// </summary>
        private async Task ApplyProfileConfigurationCoreAsync(
            List<ProfileConfiguration> configuredProfiles,
            ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
        {
            Log.Info("Applying profile configuration from collective");
            _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.AddIfNotPresent(configuringCollectiveIdentifier.CaFingerprint);
            var storedProfiles = (await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false)).ToList();
            var profilesToStore = new List<Profile>();
            var profilesToInit = new List<ProfileConfiguration>();

            var newProfiles = configuredProfiles.SelectNewProfiles(storedProfiles);
            var profilesToBeUpdated = configuredProfiles.SelectProfilesToBeUpdated(storedProfiles, configuringCollectiveIdentifier.CaFingerprint);
            var profilesAddedByUser = storedProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
            var profilesToRemove = storedProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();

            profilesToInit.AddRange(newProfiles);
            profilesToStore.AddRange(profilesToBeUpdated);

            // User-added profiles are matched against the configuration. No match means the
            // profile is removed. A match with the same provider name, ignoring case, is stored in
            // the configured form but keeps its existing provider. A match with a different
            // provider is initialized afresh.
            foreach (var profile in profilesAddedByUser)
            {
                var configuredProfile = configuredProfiles.FirstOrDefault(configuredProfile => configuredProfile.IsSameProfileAs(profile));

                if (configuredProfile == null)
                {
                    profilesToRemove.Add(profile);
                }
                else if (profile?.IdentityProvider?.Name?.Equals(configuredProfile.IdentityProviderName, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    profilesToStore.Add(new Profile(configuredProfile, profile.IdentityProvider, configuringCollectiveIdentifier.CaFingerprint));
                }
                else
                {
                    profilesToInit.Add(configuredProfile);
                }
            }

            foreach (var profile in profilesToInit)
            {
                Log.Info($"Initializing new {profile.ToLogString()}.");
                // Contacts the controller once per profile, in order. The first exception stops
                // the loop, so later initializations, removals and updates are skipped.
                await InitializeAndStoreProfileAsync(profile, configuringCollectiveIdentifier.CaFingerprint).ConfigureAwait(false);
            }

            foreach (var profile in profilesToRemove)
            {
                Log.Info($"Adding {profile?.ToLogString()} to remove queue.");
                // Removals are queued, not awaited. They run after this step in the same drain
                // pass, so the preload below does not yet reflect them.
                RemoveProfileAsync(profile!);
            }

            foreach (var profile in profilesToStore)
            {
                Log.Info($"Updating {profile.ToLogString()}.");
                await _currentSetup.StoreProfileAsync(profile).ConfigureAwait(false);
            }

            await _currentSetup.PreloadAsync().ConfigureAwait(false);
            // Clears any stored configurations once the apply has finished. The returned entries
            // are not used here.
            await _currentSetup.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Initializes a controller and stores the profile.
        /// </summary>
        private async Task InitializeAndStoreProfileAsync(ProfileConfiguration profile, string configuringCollectiveCaFingerprint)
        {
            // Profiles missing a URL or provider name are skipped with a warning, and the rest of
            // the apply continues.
            if (profile.ControllerUrl == null)
            {
                Log.Warn("Configuration profile controller URL is null. Cannot initialize and store profile.");
                return;
            }

            if (profile.IdentityProviderName == null)
            {
                Log.Warn("Configuration profile identity provider name is null. Cannot initialize and store profile.");
                return;
            }

            // Stays null, so the controller is always asked without a next fingerprint. The next
            // fingerprint it returns is discarded, unlike in CreateProfileAsync.
            string? nextCaFingerprint = null;
            using var controllerLoginApi = _controllerLoginApiFactory();

            var (identityProvider, caCertificate) = (null as IdentityProviders.IdentityProvider, null as string);
            if (controllerLoginApi != null)
            {
                (identityProvider, caCertificate, _) = await controllerLoginApi
                    .InitializeControllerAsync(profile.ControllerUrl, profile.CaFingerprint, profile.IdentityProviderName, nextCaFingerprint).ConfigureAwait(false);
            }

            await _currentSetup.StoreProfileAsync(new Profile(profile, identityProvider, configuringCollectiveCaFingerprint), caCertificate).ConfigureAwait(false);
        }

        /// <summary>
        /// Enqueues a switch of the selected profile and returns at once.
        /// </summary>
        public void SetProfileAsync(string profileId)
        {
            OnSetupWillBeUpdated?.Invoke();
            _taskProcessingQueue.Enqueue(async () =>
            {
                // The comparison runs when the step executes, against the selection at that
                // moment, not when the switch was requested.
                if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
                {
                    Log.Info("Ignoring profile change to the same profile.");
                    return;
                }

                await _currentSetup.SetProfileAsync(profileId).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Only profiles with an id and a Grouping are refreshed; otherwise nothing is queued or
        /// raised.
        /// </summary>
        public void RefreshSelectedProfile()
        {
            if (_currentSetup.SelectedProfile?.ExtractedId == null ||
                _currentSetup.SelectedProfile.Grouping == null) return;
                
            OnSetupWillBeUpdated?.Invoke();
            _taskProcessingQueue.Enqueue(async () =>
            {
                // The selection can change before the step runs. An exception thrown here escapes
                // ProcessAsync.
                if (_currentSetup.SelectedProfile == null) throw new NoNullAllowedException($"SelectedProfile is null");
                // Force re-resolving the selected profile from disk after removing
                await _currentSetup.SetProfileAsync(_currentSetup.SelectedProfile.ExtractedId).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Checks if 5 minutes have passed since all sessions were invalidated.
        /// </summary>
        public bool ShouldTryReconnectOnTokenRenewal()
        {
            // Takes the latest UnavailableAt among the current profile's sessions. If that was 6
            // minutes ago, 6 > 5 gives true; if 4 minutes ago, false.
            var lastUnavailable = _currentSetup.GetSessionsForCurrentProfile().Max(s => s.UnavailableAt);
            return (DateTimeOffset.Now - lastUnavailable).TotalMinutes > 5;
        }

        public void ResetAllUnavailableAtForCurrentProfileGroup()
        {
            _currentSetup.ResetAllUnavailableAtForCurrentProfileGroup();
        }

        /// <summary>
        /// Enqueues the removal. Calls made from inside a running step execute later in the same
        /// drain pass.
        /// </summary>
        public void RemoveProfileAsync(Profile profile)
        {
            OnSetupWillBeUpdated?.Invoke();
            _taskProcessingQueue.Enqueue(async () =>
            {
                await _currentSetup.RemoveProfileAsync(profile).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Drives the queue: it runs all pending steps in order, or in headless mode retries
        /// retrieval when the queue is empty and the timer allows. It returns true when nothing is
        /// pending and the setup has been created.
        /// </summary>
        public async Task<bool> ProcessAsync(Time currentTime)
        {
            if (_taskProcessingQueue.IsEmpty)
            {
                if (_settingsManager.IsService || _settingsManager.IsWeb)
                {
                    //wait enough time between retries to avoid flooding web requests.
                    if (!_headlessRetryTimer.IsDue(currentTime)) return false;

                    //Ensure that we have a profile. this could be temporary missing
                    //As a result of removing a profile when we lost connection from the tray.
                    //This will then try to reload the profiles again.
                    RetrieveSetupAsync();
                }
            }
            else
            {
                // Steps enqueued by a running step are picked up by this same loop.
                while (_taskProcessingQueue.TryDequeue(out var task))
                {
                    await task().ConfigureAwait(false);
                    OnSetupUpdated?.Invoke();
                }
            }

            // Loading is cleared only once the queue has fully drained.
            if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading)
            {
                _currentSetup.Loading = false;
                OnSetupUpdated?.Invoke();
            }

            return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
        }

        /// <summary>
        /// Replaces all pending work with a profile reload followed by a fresh retrieval. The call
        /// is ignored while Loading is set.
        /// </summary>
        public void ReloadProfilesForWebAsync()
        {
            //if loading already ignore.
            if (_currentSetup.Loading) return;

            // Pending steps are dropped without running; their returned tasks are cancelled.
            _taskProcessingQueue.Clear();
            // Cancelling faults the tasks handed out for the dropped steps. A new source is
            // created so that later calls register on an uncancelled token.
            _droppedSteps.Cancel();
            _droppedSteps = new CancellationTokenSource();
            OnSetupWillBeUpdated?.Invoke();
            _taskProcessingQueue.Enqueue(async () =>
            {
                Log.Info("Reloading profiles.");
                await _currentSetup.ReloadProfilesForWebAsync().ConfigureAwait(false);
                // Queues the retrieval, which runs in the same drain pass right after this step.
                RetrieveSetupAsync();
            });
        }

        /// <summary>
        /// Carries the error text from initialization, or null when it raised none.
        /// </summary>
        public delegate void InitializeSetupResult(string? errorMessage);
        /// <summary>
        /// Signals that a queued step finished or loading ended.
        /// </summary>
        public delegate void SetupUpdated();
    }
}
