/*
 * Watches the device's network and reacts when it changes. InitializeAsync records the starting
 * set of usable adapter addresses and subscribes to OS address-change notifications, which pull
 * the next check forward. Each ProcessAsync call that finds the retry timer due re-reads the
 * addresses and raises OnIpAddressChange if they differ. It then tests for the trusted DNS suffix
 * taken from the authorization data: finding it suspends through OnSuspendAsync, and losing it
 * resumes through OnResume. The _suspended flag records whether this component caused the
 * suspension, and ProcessAsync reads it to decide whether to keep checking.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    /// <summary>
    /// Interval in TimePassed units; the timer starts Due, so the first ProcessAsync after
    /// construction checks at once.
    /// </summary>
    private const int NetworkCheckFrequency = 30;
    private readonly ITokenProvider _tokenProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly RetryTimer _checkDeviceNetworkRetryTimer;
    private bool _suspended;
    private NetworkChangeSubscription? _networkChangeSubscription;

    /// <summary>
    /// Pairs of lower-cased adapter description and address text; null until InitializeAsync runs,
    /// and ProcessAsync reports no change while it is null.
    /// </summary>
    private HashSet<(string Description, string Address)>? _adapterIps;
    /// <summary>
    /// Static, so all instances share the last warned DNS error and each distinct error is warned
    /// once, then logged at debug level.
    /// </summary>
    private static string? _loggedErrorMessage;

    public event Func<Task>? OnSuspendAsync;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public DeviceNetworkLogic(ITokenProvider tokenProvider,
                              SiteStatusProvider siteStatusProvider,
                              ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;
        _checkDeviceNetworkRetryTimer = new RetryTimer((TimePassed)NetworkCheckFrequency, RetryTimer.TimerState.Due);
    }

    public async Task InitializeAsync()
    {
        Log.Debug("Getting initial network info.");

        _adapterIps = await GetValidAdapterIpsAsync().ConfigureAwait(false);

        Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");

        _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
    }

    /// <summary>
    /// Collects routable unicast addresses from adapters that are up; any exception yields an empty
    /// set, which ProcessAsync treats as "no information" rather than a change.
    /// </summary>
    private async Task<HashSet<(string Description, string Address)>> GetValidAdapterIpsAsync()
    {
        try
        {
            var res = new HashSet<(string Description, string Address)>();

            foreach (var interf in await _systemInformationProvider.GetFilteredNetworkInterfacesAsync().ConfigureAwait(false))
            {
                Log.Debug($"Checking adapter {interf.Name}.");

#pragma warning disable CA1308
                // Lower-cased so that descriptions differing only in case compare equal in the
                // set; an address moving to a differently described adapter still counts as a
                // change.
                var desc = interf.Description.ToLower();
#pragma warning restore CA1308

                if (interf.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug($"Adapter {interf.Name} is ignored.");
                    continue;
                }

                foreach (UnicastIPAddressInformation ipAddr in interf.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {ipAddr.Address} for adapter {interf.Name}.");

                    var bytes = ipAddr.Address.GetAddressBytes();
                    var ipStr = ipAddr.Address.ToString();

                    if (ipAddr.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // The multicast test keeps only the top four bits: 239 is 0xEF, and 0xEF &
                        // 0xF0 = 0xE0, so it is skipped; 192 is 0xC0, which is kept.
                        if (ipStr.StartsWith("0.") || // 0.0.0.0/8 "this" network
                            ipStr.StartsWith("127.") || // 127.0.0.0/8 loopback
                            ipStr.StartsWith("169.254.") || // 169.254.0.0/16 Link local
                            ipStr == "255.255.255.255" || // 255.255.255.255/32 broadcast
                            (bytes[0] & 0xF0) == 0xE0) // 224.0.0.0/4 multicast
                        {
                            continue;
                        }
                    }
                    else if (ipAddr.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // The link-local test masks the top two bits of the second byte: fe80 and
                        // febf both give 0x80 and are skipped, while fec0 gives 0xC0 and is kept.
                        if (bytes.All(x => x == 0) || // :: unspecified
                            ipStr == "::1" || // loopback
                            (bytes[0] == 0xfe && (bytes[1] & 0xC0) == 0x80) || // fe80::/10 link-local
                            (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0 && bytes[3] == 0)) // 2001::/32 Teredo tunneling
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Address families other than IPv4 and IPv6 are never recorded.
                        continue;
                    }

                    res.Add((desc, ipStr));
                }
            }

            return res;
        }
        catch (Exception ex)
        {
            Log.Warn($"GetValidAdapterIps exception: {ex}");
            return new HashSet<(string Description, string Address)>();
        }
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // A suspension caused elsewhere stops all checks, but one this component caused keeps them
        // running so it can notice leaving the trusted network and resume.
        if (_siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }

        if (!_checkDeviceNetworkRetryTimer.IsDue(currentTime))
        {
            return;
        }

        var updatedAdapterIpsResult = await GetValidAdapterIpsAsync().ConfigureAwait(false);

        // An empty result, including one caused by a failed read, keeps the previous set and
        // raises nothing; the set comparison ignores order.
        if (updatedAdapterIpsResult.Any() && // Invalid when null or empty set
            _adapterIps != null &&
            !_adapterIps.SetEquals(updatedAdapterIpsResult))
        {
            Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" + $"After: {string.Join(", ", updatedAdapterIpsResult)}");

            _adapterIps = updatedAdapterIpsResult;
            OnIpAddressChange?.Invoke();
        }

        // The timer restarts after the address comparison and before the DNS check, so a slow DNS
        // lookup does not delay the next interval.
        _checkDeviceNetworkRetryTimer.Start(currentTime);

        var dnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{dnsSuffix}'.");
        // Found suffixes are logged only while not suspended, which keeps repeated checks during a
        // suspension quieter.
        var logSearchedDns = !_suspended;

        if (await IsDnsSuffixPresentAsync(dnsSuffix, logSearchedDns).ConfigureAwait(false))
        {
            if (_suspended)
            {
                return;
            }
            Log.Info("Running on a trusted network. Suspending.");

            // The flag is set only after the suspend handlers have been awaited; when already
            // suspended, a found suffix changes nothing.
            await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(false);
            _suspended = true;
        }
        else if (_suspended)
        {
            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }

    /// <summary>
    /// Returns false on any failure, so a DNS read error counts as an untrusted network and resumes
    /// a suspended device.
    /// </summary>
    private async Task<bool> IsDnsSuffixPresentAsync(string? trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            var dnsSuffixes = await _systemInformationProvider.GetFilteredDnsSuffixesAsync().ConfigureAwait(false);
            return dnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception ex)
        {
            var message = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {ex.Message}";
            if (message != _loggedErrorMessage)
            {
                _loggedErrorMessage = message;
                Log.Warn(message);
            }
            else
            {
                Log.Debug(message);
            }

            return false;
        }
    }

    /// <summary>
    /// Runs from the address-change handler. The retry timer returns to its default state and its
    /// interval is extended by 3, so a new check is scheduled in response to the change.
    /// </summary>
    private void ResetTimer()
    {
        _checkDeviceNetworkRetryTimer.ResetToDefault();
        _checkDeviceNetworkRetryTimer.ExtendInterval((TimePassed)3d);
    }

    /// <summary>
    /// Only the OS subscription needs releasing; it is null if InitializeAsync never ran.
    /// </summary>
    public void Dispose()
    {
        _networkChangeSubscription?.Dispose();
    }
}
