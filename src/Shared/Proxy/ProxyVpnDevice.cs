/*
 * Connects the app's VPN deployment to a native HTTP proxy reached through SdpProxyWrapper.
 * Creating an instance sets up the native proxy (listen hosts and ports, log, error and PAC
 * callbacks, OS proxy bypass rules) and runs its loop on a background thread. DeployAsync stores a
 * deployment and its credentials, and RedeployAsync resets the native proxy, starts one connect
 * thread per site, waits for the first site to register, then sets up DNS and the PAC script. Each
 * connect thread retries until the site connects, then registers the tunnel as a native gateway
 * with its routes; native callbacks deliver control packets and tunnel closes, and a close
 * triggers a reconnect. Site statuses kept in _sites are published through OnSiteStatusChanged,
 * and Logout tears the sites down and puts OS proxy settings back.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Shared.Proxy
{
    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// Deployment currently applied; null before the first valid deployment and after Logout,
        /// and most methods return early when it is null.
        /// </summary>
        private VpnDeployment _vpnDeployment;
        /// <summary>
        /// True while DeployAsync or Restart is running; written under _redeployLock, and while
        /// true VpnProxySiteClose does not reconnect closed sites and Restart returns at once.
        /// </summary>
        private bool _redeploying;

        /// <summary>
        /// Native proxy instance from sdp_proxy_new; every wrapper call passes it, and the route
        /// helpers skip work when it is IntPtr.Zero.
        /// </summary>
        private readonly IntPtr _proxyPtr;
        /// <summary>
        /// Delegates handed to native code are held in static readonly fields so the garbage
        /// collector cannot reclaim them while native code may still call them.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

        /// <summary>
        /// Background thread running SdpProxyLoop; the finalizer joins it after stopping the native
        /// proxy.
        /// </summary>
        private readonly System.Threading.Thread _sdpProxyThread;
        /// <summary>
        /// Site name to status map published through OnSiteStatusChanged; it also serves as the
        /// lock for status updates.
        /// </summary>
        private readonly Sites _sites = new();
        /// <summary>
        /// Sites currently registered with the native proxy, keyed by site name; filled by
        /// ConnectSiteAsync after a successful connect and cleared on redeploy and logout.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();
        private readonly object _redeployLock = new();

        /// <summary>
        /// These static fields are reached by the static ProxyPacUpdated callback, which gets no
        /// instance, so constructing another device overwrites them.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig;
        /// <summary>
        /// OS proxy settings captured by CreateAsync; Logout writes them back unless the policy PAC
        /// URL is set to persist.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig = null;
        private readonly string _currentPacScript = string.Empty;
        /// <summary>
        /// Last non-empty PAC URL reported by the native proxy, replayed at the end of
        /// RedeployAsync.
        /// </summary>
        private static string _currentPacUrl = string.Empty;
        /// <summary>
        /// Policy PAC script last sent to the native proxy, compared so an unchanged script is not
        /// pushed again.
        /// </summary>
        private string _enforcePacScript = string.Empty;
        /// <summary>
        /// Set during RedeployAsync so PAC URL reports only record the URL instead of changing OS
        /// settings.
        /// </summary>
        private static bool _proxyPacUpdateDisabled = false;

        /// <summary>
        /// Raw deployment text and credentials of the last accepted deployment, compared by
        /// DeployAsync to spot resends; p12 and ca are also read by connect threads.
        /// </summary>
        private string _jsonDeployment;
        private string _p12;
        private string _ca;
        /// <summary>
        /// Addresses taken from the deployment's sites; published with each status change and
        /// cleared by Logout.
        /// </summary>
        private string _ip4;
        private string _ip6;
        private bool _proxyRunning;
        /// <summary>
        /// Volatile because connect threads and SleepWithCancellation poll it while Logout clears
        /// it from another thread; false stops all reconnecting.
        /// </summary>
        private volatile bool _keepConnecting = true;
        /// <summary>
        /// Connect threads still running; a deployment stops waiting for a site once none is left.
        /// </summary>
        private int _connectingSites;

        private const string _debugName = "VPN Proxy Device";
        /// <summary>
        /// Used by RedeployAsync only when search domains exist but no default DNS server was
        /// configured.
        /// </summary>
        private const string _dnsPolicyFallbackServer = "169.254.254.169";

        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        /// <summary>
        /// Private so instances come from CreateAsync, which reads the OS proxy config and PAC
        /// script first. Sets the listen host for both the proxy and the PAC server, passes each
        /// start port together with maxListenPorts to the native range setters, installs the
        /// callbacks and the current PAC script, and starts the loop thread last, after every
        /// setting is in place.
        /// </summary>
        private ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig, OsProxyConfig currentOsProxyConfig, string currentPacScript, string listenHost, ushort listenPort, ushort listenPacScriptPort, sbyte maxListenPorts)
        {
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);

            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, IntPtr.Zero);
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);

            _proxyRunning = false;
            _proxyAutoConfig = proxyAutoConfig;
            _currentOsProxyConfig = currentOsProxyConfig;
            _currentPacScript = currentPacScript;

            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            // An upstream default proxy is set only when the HTTP proxy is enabled and it is the
            // only proxy configured; with several proxies none is set.
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }
            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // ProxyOverride is a semicolon list, and each entry except '<local>' becomes a
                // no-proxy regexp. For example '*.corp.lan;<local>;10.*' adds '*.corp.lan' and
                // '10.*'.
                foreach (string proxy in _currentOsProxyConfig.ProxyOverride.Split(';'))
                {
                    if (proxy == "<local>") continue;
                    Log.Info("Not using any proxy for hostnames or IPs matching: " + proxy);
                    SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, proxy);
                }
            }

            // run in separate thread
            Log.Info("Running Evsatix Sdp Proxy");
            // Background thread, so it does not keep the process alive on exit.
            _sdpProxyThread = new System.Threading.Thread(SdpProxyLoop) { IsBackground = true };
            _sdpProxyThread.Start();
        }

        /// <summary>
        /// Defaults to NullProxyAutoConfig when none is given, so later SetOsProxyConfig calls
        /// still have a target.
        /// </summary>
        public static async Task<ProxyVpnDevice> CreateAsync(
            IProxyAutoConfig proxyAutoConfig = null,
            string listenHost = "localhost",
            ushort listenPort = 3128,
            ushort listenPacScriptPort = 3198,
            sbyte maxListenPorts = 10)
        {
            var resolvedProxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            var currentOsProxyConfig = resolvedProxyAutoConfig.GetOsProxyConfig();
            if (currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") && currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                currentOsProxyConfig.AutoConfigUrl = "";
                currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                resolvedProxyAutoConfig.SetOsProxyConfig(currentOsProxyConfig);
            }

            // Fetches the script for the possibly cleared config; the constructor hands it to the
            // native proxy.
            var currentPacScript = await currentOsProxyConfig.GetProxyAutoConfigScriptAsync().ConfigureAwait(false);

            return new ProxyVpnDevice(
                resolvedProxyAutoConfig,
                currentOsProxyConfig,
                currentPacScript,
                listenHost,
                listenPort,
                listenPacScriptPort,
                maxListenPorts);
        }

        /// <summary>
        /// Acts only if the loop is running and the handle is set. It stops the native proxy, then
        /// waits for the loop thread to return before sdp_proxy_free, so the proxy is not freed
        /// while sdp_proxy_run is still on it.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public string Ip6
        {
            get { return _ip6; }
        }

        public string Ip4
        {
            get { return _ip4; }
        }

        public bool IsRedeploying
        {
            get
            {
                return _redeploying;
            }
        }

        public void Connect()
        {
        }

        /// <summary>
        /// Native callback for a control-channel packet; param is the GCHandle to the VpnProxySite
        /// allocated in ConnectSiteAsync. The len bytes are copied from the native buffer into a
        /// managed array before HandleControlPacket gets them.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            GCHandle handle = GCHandle.FromIntPtr(param);
            VpnProxySite _this = (VpnProxySite)handle.Target;

            // Control Channel message received callback.
            Log.Debug($"Vpn Control Packet Received on site: '{_this?.Name}' ControlPacketLen: {len}");
            byte[] data = new byte[len];
            Marshal.Copy(buf, data, 0, len);
            _this?.HandleControlPacket(data, len, true);
        }

        /// <summary>
        /// Native callback when a tunnel closes; param is the GCHandle to this device, and the
        /// native id is mapped back to a registered site. Closes during a redeploy are ignored
        /// because the redeploy creates and connects fresh site objects itself; otherwise the site
        /// is marked Down and reconnected.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            // Tunnel Close callback.
            if (param != IntPtr.Zero)
            {
                GCHandle handle = GCHandle.FromIntPtr(param);
                var _this = (ProxyVpnDevice)handle.Target;
                var site = _this?.GetProxySiteByVpnId(id);
                if (_this?.IsRedeploying == false && site != null)
                {
                    Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");
                    _this.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                    _this.ReconnectSite(site);
                }
            }
        }

        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error(_debugName.CreateCallerLog($"Error: {message}"));
        }

        /// <summary>
        /// Maps the native int level onto LogLevel; a null message logs as empty, and an unknown
        /// level logs as a warning that includes the message.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            const string loggerName = _debugName;
            switch ((LogLevel)level)
            {
                case LogLevel.Debug: Log.Debug(loggerName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Dump: Log.Dump(loggerName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Error: Log.Error(loggerName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Fatal: Log.Fatal(loggerName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Info: Log.Info(loggerName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Trace: Log.Trace(loggerName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Warn: Log.Warn(loggerName.CreateCallerLog(message ?? "")); break;
                default: Log.Warn(loggerName.CreateCallerLog($"Invalid Log Level. Message: {message}")); break;
            }
        }

        /// <summary>
        /// Static because the native PAC callback carries no context. An empty URL is ignored; any
        /// other URL is always remembered, but OS settings are switched to it only while
        /// RedeployAsync has not disabled updates.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;
                if (!_proxyPacUpdateDisabled)
                {
                    Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                    OsProxyConfig osProxyConfig = new OsProxyConfig
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true,
                    };
                    _proxyAutoConfig?.SetOsProxyConfig(osProxyConfig);
                }
            }
        }

        /// <summary>
        /// Linear search by native site id under the _vpnProxySites lock; returns null when no
        /// registered site has that id, for example after a reset.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (var entry in _vpnProxySites)
                {
                    if (entry.Value.ProxySiteId == id)
                    {
                        return entry.Value;
                    }
                }
            }

            return null;
        }

        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// ConvertToSiteStatus yields key/value status entries for the site, which overwrite
        /// entries in _sites.Statuses. The event is raised while the _sites lock is still held, so
        /// handlers run under it.
        /// </summary>
        public void SetSiteStatus(
            string site,
            string gatewayId,
            string gatewayHost,
            string gatewayIp,
            VpnSiteStatus status,
            VpnErrorCode vpnErrorCode,
            string natMode = null)
        {
            // This method normally called by ReconnectSite from a parallel thread,
            // but, in a situation where no config (entitlement) has been applied yet,
            // this method will be call anyway, but _vpnDeployment object would be null.
            if (_vpnDeployment == null) return;

            if (site == null)
            {
                Log.Warn("SetSiteStatus called with null site; skipping.");
                return;
            }

            Log.Info($"Update Site Status '{site}' - Status: {status}");

            lock (_sites)
            {
                var sitesToUpdate = SiteConfigToDeploy.ConvertToSiteStatus(
                    site,
                    gatewayId,
                    gatewayHost,
                    gatewayIp,
                    status,
                    vpnErrorCode,
                    natMode);

                foreach (var item in sitesToUpdate)
                {
                    var sitesStatuses = _sites.Statuses;
                    if (sitesStatuses == null) continue;
                    sitesStatuses[item.Key] = item.Value;
                }

                OnSiteStatusChanged?.Invoke(
                    _sites,
                    _ip4,
                    _ip6);
            }
        }

        /// <summary>
        /// Ignores calls missing any of the three inputs, and resends of the current deployment,
        /// detected first by identical raw text and credentials, then by Equals on the parsed
        /// deployment. Otherwise it stores the new values and awaits RedeployAsync with
        /// _redeploying set, clearing the flag in finally even if the redeploy throws.
        /// </summary>
        public async Task DeployAsync(
            string deploymentJson,
            string p12,
            string ca)
        {
            // During de-registration, Deploy may be called with no deployment data
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }

            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                // this is a re-send of the old deployment, ignore it
                return;
            }

            var newDeployment =
                Serializer.ToObject<VpnDeployment>(deploymentJson);

            if (newDeployment != null && newDeployment.Equals(_vpnDeployment))
            {
                // this is a re-send of the old deployment, ignore it
                return;
            }

            lock (_redeployLock)
            {
                _redeploying = true;
            }

            try
            {
                _p12 = p12;
                _ca = ca;

                // Note: newDeployment may be null if inconsistent deployment json
                _jsonDeployment = deploymentJson;
                // When the JSON did not parse this stores null, and RedeployAsync then logs and
                // returns without connecting anything.
                _vpnDeployment = newDeployment;

                await RedeployAsync().ConfigureAwait(false);
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        /// <summary>
        /// Serializes the contract once for logging with token values masked, e.g.
        /// "claimsToken":"abc" becomes "claimsToken":"*"; only contract.Message is actually sent.
        /// No deployment, a null site id, no registered site with that name, or a false return from
        /// SendTo each count as failure and raise OnControlChannelErrorReceived with the site id.
        /// </summary>
        public void SendToServer(Client.Logic.Components.VpnDriver.Contracts.VpnDriverControlChannelMessageContract contract)
        {
            var unsafeContract = Serializer.ToJson(contract);

            // fix that some claims (JWTs) are printed in plaintext
            var safeContract = Regex.Replace(unsafeContract, @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""", "\"$1\":\"*\"");

            var sentOk = false;

            if (_vpnDeployment?.Sites == null)
            {
                Log.Info("SendToServer: no active deployment. Cannot send message.");
            }
            else if (contract.SiteId == null)
            {
                Log.Info("SendToServer called with null contract site ID. Cannot send message.");
            }
            else
            {
                // Same lock Logout takes for this deployment's site list, so sites are not
                // unregistered during the send.
                lock (_vpnDeployment.Sites)
                {
                    // Using a dictionary here to stay in sync with the sites, as _vpnProxySites contains sites from previous deployments.
                    var site = _vpnProxySites.GetValueOrDefault(contract.SiteId);

                    Log.Debug("SendToServer / " + site?.Name + " : " + safeContract);

                    sentOk = site?.SendTo(Serializer.ToJson(contract.Message)) == true;
                }
            }

            if (!sentOk)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// Parses the reply text as JSON and forwards it with the site name to
        /// OnControlChannelMessageReceived.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);

            var node = Serializer.ToObject<JsonNode>(msg);

            OnControlChannelMessageReceived?.Invoke(site, node);
        }

        /// <summary>
        /// Returns at once if a deploy or restart is already running. Otherwise it claims
        /// _redeploying under the lock and does the work on a new thread so the caller is not
        /// blocked, clearing the flag in finally.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");

            lock (_redeployLock)
            {
                if (_redeploying)
                    return;

                _redeploying = true;
            }

            System.Threading.Thread thread = new(
                () =>
                {
                    try
                    {
                        // Notes:
                        // - Clear vpnsurface credentials, new ones must be set after this method have been called.
                        // - For logout do NOT reset ip4 ip6 and routes and just unregister from control channel, http-proxy still needs to do it's job.
                        Logout(undeploy: false);

                        // small grace...
                        System.Threading.Thread.Sleep(1000);

                        // Notes:
                        // - Use only credentials from main app. There shouldn't be any left overs in the vpnsurface at this time.
                        RedeployAsync(newSites: false).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    finally
                    {
                        lock (_redeployLock)
                        {
                            _redeploying = false;
                        }
                    }
                });

            thread.Start();
        }

        /// <summary>
        /// With undeploy true and a deployment present, it stops reconnect loops and clears the
        /// deployment, credentials and addresses. It then unregisters each registered site from the
        /// native proxy, logs it out and closes its tunnel, marks every status down, empties both
        /// maps and sets the OS proxy config. In any other case it only logs.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout {nameof(undeploy)}={undeploy}");
            if (undeploy && _vpnDeployment != null)
            {
                var vpnDeployment = _vpnDeployment;
                // Cleared first so running connect threads, pending sleeps and any ReconnectSite
                // call stop before sites are torn down.
                _keepConnecting = false;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;
                if (vpnDeployment?.Sites != null)
                {
                    lock (vpnDeployment.Sites)
                    {
                        Log.Debug("Sites Logout");
                        foreach (VpnSite site in vpnDeployment.Sites ?? [])
                        {
                            if (site.Name == null)
                            {
                                Log.Warn("Cannot unregister site with null name; skipping.");
                                continue;
                            }

                            if (_vpnProxySites.TryGetValue(site.Name, out VpnProxySite proxySite))
                            {
                                Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                                System.Threading.Thread.Sleep(500);
                                proxySite.Logout();
                                proxySite.CloseTunnel(true);
                            }
                        }
                    }
                }

                // Runs after _ip4 and _ip6 are cleared, so the status event reports null
                // addresses.
                MarkAllSitesDown();

                // Nested lock: _sites is taken before _vpnProxySites.
                lock (_sites)
                {
                    _sites.Statuses?.Clear();
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites.Clear();
                    }
                }

                // When the policy asks for its PAC URL to persist, the OS keeps that URL after
                // logout; otherwise the settings captured at creation are restored.
                if (vpnDeployment != null && vpnDeployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(vpnDeployment.ProxyAutoConfigUrl))
                {
                    // Leave enforced policy settings in the OS.
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + vpnDeployment.ProxyAutoConfigUrl + "'");

                    OsProxyConfig osProxyConfig = new OsProxyConfig
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = vpnDeployment.ProxyAutoConfigUrl,
                    };
                    _proxyAutoConfig?.SetOsProxyConfig(osProxyConfig);
                }
                else
                {
                    // Restore original os proxy settings.
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig?.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }


            Log.Info("Logout finished");
        }

        /// <summary>
        /// Resets every status entry to 'disconnected' with no host, IP, NAT mode or error, then
        /// publishes the map once.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                // Set all site statuses to "down" in Client.UI.
                foreach (KeyValuePair<string, SiteStatus> site in _sites.Statuses ?? [])
                {
                    site.Value.Host = null;
                    site.Value.Ip = null;
                    site.Value.NatMode = null;
                    site.Value.Status = "disconnected";
                    site.Value.VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Rebuilds the proxy for the current deployment. It optionally recreates status entries,
        /// resets the native proxy if sites are registered, starts a connect thread per site, waits
        /// for the first registration, then configures DNS and PAC. newSites false, as Restart uses
        /// it, keeps existing status entries. Returns without effect when there is no deployment.
        /// </summary>
        private async Task RedeployAsync(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    // Sites with a null name get no status entry.
                    _sites.Statuses?.Clear();
                    foreach (var site in _vpnDeployment.Sites ?? [])
                    {
                        if (site.Name == null)
                        {
                            Log.Warn("Cannot redeploy site with null name. Skipping.");
                            continue;
                        }
                        var statuses = _sites.Statuses;
                        if (statuses != null)
                        {
                            statuses[site.Name] = new SiteStatus();
                        }
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites?.Count} sites");

            string v4 = null;
            string v6 = null;

            // prepare to reconnect to new sites
            _keepConnecting = true;

            lock (_vpnProxySites)
            {
                if (_vpnProxySites.Count > 0)
                {
                    // Reset sites using Ip4 from VpnSite.cs, we can't remove sites because the
                    // sdp proxy is caching the site settings per connection and not per request.
                    // /// Important: VpnProxySite is accessed from multiple Threads here so take care of thread safety. ///
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    _vpnProxySites.Clear();
                }
            }

            foreach (var config in _vpnDeployment?.Sites ?? [])
            {
                if (v4 == null)
                {
                    v4 = config.Ip4;
                }
                if (v6 == null)
                {
                    v6 = config.Ip6;
                }

                Log.Info($"Site '{config.Name}' Dynamic routes: {config.EntitlementBasedRouting}");
                // this one will start connecting
                var site = new VpnProxySite(config, this);

                ReconnectSite(site);

                _ip4 = v4;
                _ip6 = v6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // Disable updates while doing a re-deploy, will end up enforcing new PAC URL properties.
            _proxyPacUpdateDisabled = true;

            // need to wait for all sites to add themselves before setting up DNS to work
            bool waitingForSites = true;
            // Polls at least once, so DNS setup starts no sooner than 500 ms after the last thread
            // was started. Example: three sites still connecting give Count 0 and _connectingSites
            // 3, so it keeps waiting. If every connect thread gives up before any site registers,
            // the counter drops to 0 and the wait ends with no site registered.
            do
            {
                lock (_vpnProxySites)
                {
                    // Waits only for the first site to register, not all of them; the other sites
                    // keep connecting on their own threads. Until one registers, or no site is
                    // still connecting, this keeps polling every 500 ms.
                    waitingForSites = _vpnProxySites.Count == 0 && _connectingSites > 0;
                }
                System.Threading.Thread.Sleep(500);
            }
            while (waitingForSites);

            bool customDnsFromPc = false;
            bool anyDnsDomains = false;
            var defaultDnsServers = new List<string>();
            var customDnsDomains = new List<string>();

            // Only IPv4 servers (no ':') are added, and only when the deployment has an IPv4
            // address; each one is kept in defaultDnsServers for the rewriter and the fallback
            // check.
            foreach (var dnsServer in _vpnDeployment?.DnsServers ?? new List<string>())
            {
                // set the default dns servers specified in the entitlement
                if (dnsServer.IndexOf(':') == -1 && _ip4 != null)
                {
                    // ipv4 dns--we don't have ipv6 dns support yet either for OSX/Windows...
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                    defaultDnsServers.Add(dnsServer);
                    Log.Info("Default DNS Server: " + dnsServer);
                }
            }

            // Entries of the form 'dns.server.<server>.<domain>' carry their own DNS server and
            // turn on the rewriter; any other entry is a plain search domain with no server.
            foreach (var dnsRequest in _vpnDeployment?.SearchDomains ?? [])
            {
                var dnsServer = string.Empty;
                var dnsDomain = dnsRequest;

                if (dnsRequest.StartsWith("dns.server."))
                {
                    // specified DNS server in the form domain-suffix.X.Y.Z.W
                    customDnsFromPc = true;
                    // Index where the server part begins, just past the 'dns.server.' prefix.
                    var envMarker = "dns.server.".Length;

                    // Split the IPv4 and IPv6 special DNS Search domain.
                    if (dnsRequest.IndexOf(':', envMarker) == -1)
                    {
                        // IPv4 dns server
                        int pos = 0, fromPos = envMarker;
                        for (; pos < 4; pos++)
                        {
                            fromPos = dnsRequest.IndexOf('.', fromPos + 1);
                            if (fromPos == -1)
                            {
                                break;
                            }
                        }
                        // Split Search Domain from the IPv4 DNS server.
                        dnsDomain = dnsRequest.Substring(fromPos + 1);
                        dnsServer = dnsRequest.Substring(envMarker, fromPos - envMarker);
                        // The whole entry, not only its domain, goes into the list passed to the
                        // rewriter.
                        customDnsDomains.Add(dnsRequest);
                    }
                    else
                    {
                        // IPv6 dns server
                        // Split Search Domain from the IPv6 DNS server.
                        var envMarkerEnd = dnsRequest.IndexOf('.', envMarker);
                        // An IPv6 address has no dots, so the first dot after the prefix ends the
                        // server. Example 'dns.server.fd00::53.corp' gives server 'fd00::53' and
                        // domain 'corp'; with no dot at all the entry is rejected.
                        if (envMarkerEnd != -1)
                        {
                            dnsDomain = dnsRequest.Substring(envMarkerEnd + 1);
                            dnsServer = dnsRequest.Substring(envMarker, envMarkerEnd - envMarker);
                            customDnsDomains.Add(dnsRequest);
                        }
                        else
                        {
                            // A malformed domain has been received from the server.
                            dnsDomain = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + dnsRequest);
                        }
                    }
                }

                // An empty domain marks a rejected entry, which is skipped.
                if (dnsDomain != string.Empty)
                {
                    // Add DNS Search zone only if it's valid.

                    if (dnsDomain == "default" && dnsServer != string.Empty)
                    {
                        // special handling for default DNS server (see bug #13456)
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + dnsServer);
                        // 'default' with a server makes that server a default DNS server rather
                        // than a search domain. 'default' or 'nxdomain' without a server falls
                        // through and is registered as an ordinary domain, which also sets
                        // anyDnsDomains.
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                        defaultDnsServers.Add(dnsServer);
                    }
                    else if (dnsDomain == "nxdomain" && dnsServer != string.Empty)
                    {
                        // special handling for nxdomain, used by Singleton Search in MacOS
                        // Skip processing, since otherwise it will continue matching all domains and get the non-wanted dns server
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        // this is sent to the server
                        anyDnsDomains = true;
                        // register the DNS zone, which is connected to an existing DNS server
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(
                            _proxyPtr,
                            dnsDomain);

                        if (dnsServer != string.Empty)
                        {
                            Log.Info("DNS Server " + dnsServer + " will be used for Domain: " + dnsDomain);
                        }
                        else
                        {
                            Log.Info("DNS Domain " + dnsDomain + " added");
                        }
                    }
                }
            }

            // No default DNS servers were provided, so fall back to the policy DNS server.
            if (defaultDnsServers.Count == 0 & anyDnsDomains && _ip4 != null)
            {
                // Example: search domains 'corp.lan' and 'dns.server.10.1.2.3.corp2' with no
                // DnsServers and an IPv4 address set give an empty default list and anyDnsDomains
                // true. The fallback server is therefore added and passed to the rewriter.
                Log.Info("No default DNS Server configured. Using fallback DNS Server: " + _dnsPolicyFallbackServer);
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                defaultDnsServers.Add(_dnsPolicyFallbackServer);
            }

            string defaultDnsServersStr = string.Join(",", defaultDnsServers);
            string customDnsDomainsStr = string.Join(",", customDnsDomains);

            // The rewriter is set up only when at least one 'dns.server.' entry was seen; plain
            // search domains alone do not enable it.
            if (customDnsFromPc)
            {
                // this enables the DNS server and tells users to use it
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(
                    _proxyPtr,
                    defaultDnsServersStr,
                    customDnsDomainsStr);
            }

            // Re-enable PAC URL updates after the re-deploy.
            _proxyPacUpdateDisabled = false;
            // Replays the last PAC URL reported during the redeploy so OS settings follow it now
            // that updates are on again; an empty URL is ignored.
            ProxyPacUpdated(_currentPacUrl);

            // A policy PAC URL is fetched, and its script is pushed to the native proxy only when
            // it differs from the one last pushed. Without a policy URL, the remembered script is
            // cleared, so a later policy script gets pushed even if it matches an old one.
            if (!string.IsNullOrEmpty(_vpnDeployment?.ProxyAutoConfigUrl))
            {
                // Refuse the proxy auto config-url from local os settings
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);

                // Start prefetch to get the file content from memory.
                OsProxyConfig osProxyConfig = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl,
                };
                var policyCurrentPacScript = await osProxyConfig.GetProxyAutoConfigScriptAsync().ConfigureAwait(false);
                Log.Debug("Pac File Content " + policyCurrentPacScript);
                if (_enforcePacScript != policyCurrentPacScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, policyCurrentPacScript);
                    _enforcePacScript = policyCurrentPacScript;
                }
            }
            else
            {
                _enforcePacScript = string.Empty;
            }
        }

        /// <summary>
        /// Does nothing once logout has cleared _keepConnecting. A site already registered
        /// (ProxySiteId not -1) is first removed from the native proxy and its tunnel closed. The
        /// counter is raised before the thread starts and lowered in finally, so RedeployAsync's
        /// wait sees it even if the connect throws.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
            {
                // logout, abort the connect
                return;
            }

            if (site.ProxySiteId != -1)
            {
                // This site is already registered in SdpProxy we need to unregister it.
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                System.Threading.Thread.Sleep(500);
                site.ProxySiteId = -1;

                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            // this runs forever, so we must go async
            Interlocked.Increment(ref _connectingSites);
            new System.Threading.Thread(() =>
            {
                try
                {
                    ConnectSiteAsync(site).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                finally
                {
                    Interlocked.Decrement(ref _connectingSites);
                }
            })
            { IsBackground = true }.Start();

            // Short pause between thread starts, so sites deployed in one loop begin connecting 50
            // ms apart.
            System.Threading.Thread.Sleep(50);
        }

        /// <summary>
        /// Body of each connect thread. It aborts without retrying when the name is null, no
        /// deployment is set or credentials are cleared. Credentials are read once into locals, so
        /// later changes to the fields do not affect this loop, which runs until the site connects
        /// or _keepConnecting becomes false.
        /// </summary>
        private async Task ConnectSiteAsync(VpnProxySite site)
        {
            if (site.Name == null)
            {
                Log.Warn("Cannot connect to a site with a null name; skipping.");
                return;
            }

            if (_vpnDeployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            string p12 = _p12;
            string ca = _ca;

            if (p12 == null || ca == null)
            {
                Log.Info("Credentials cleared. Aborting connection to site " + site.Name);
                return;
            }

            int certFailuresCount = 0;
            while (_keepConnecting)
            {
                // this will block until the control channel is authenticated and we're connectin
                VpnErrorCode connectResult = await site.ConnectAsync(p12, ca).ConfigureAwait(false);

                // we're not logging out yet
                if (connectResult == VpnErrorCode.None)
                {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // register the vpn stream in sdpProxy

                    var siteHandle = GCHandle.Alloc(site);
                    var thisHandle = GCHandle.Alloc(this);

                    // The returned id is what GetProxySiteByVpnId matches, what routes attach to
                    // and what ReconnectSite later removes.
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
                        _proxyPtr,
                        site.Name ?? "",
                        site.Ip4 ?? "",
                        site.Ip6 ?? "",
                        site.Tunnel,
                        vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle),
                        vpnCloseCallback, GCHandle.ToIntPtr(thisHandle));

                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    // Add vpn site proxy to map...
                    if (site.Name == null)
                    {
                        Log.Warn("Cannot register site with null name in _vpnProxySites; skipping.");
                    }
                    else
                    {
                        // Added to the map only after native registration, so RedeployAsync's wait
                        // ends once a site can carry traffic.
                        lock (_vpnProxySites)
                        {
                            _vpnProxySites[site.Name] = site;
                        }
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");
                    // register any routes for the site...
                    foreach (var route in site.Routes ?? [])
                    {
                        var parts = route.Split('/');

                        if ((parts[0].IndexOf(':') == -1 && site.Ip4 != null) || (parts[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            // either an ipv4 route and we have an ipv4 address, or an ipv6 route and we have an ipv6 address.
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }

                    // Excluded routes use the same family check and go through
                    // AddSiteExcludedRoute; dynamic routes below do too, through AddSiteRoute.
                    foreach (var excludedRoute in site.ExcludedRoutes)
                    {
                        var parts = excludedRoute.Split('/');
                        if ((parts[0].IndexOf(':') == -1 && site.Ip4 != null) || (parts[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, excludedRoute);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + excludedRoute);
                        }
                    }

                    foreach (var route in site.DynamicRoutes)
                    {
                        var parts = route.Split('/');

                        if ((parts[0].IndexOf(':') == -1 && site.Ip4 != null) || (parts[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            // either an ipv4 route and we have an ipv4 address, or an ipv6 route and we have an ipv6 address.
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                    }
                    // Leaves the retry loop after a successful registration, after which the
                    // thread ends.
                    break;
                }

                // Handle SSL Certificate Errors while trying to connect
                if (connectResult == VpnErrorCode.BadClientCertificate
                    || connectResult == VpnErrorCode.BadServerCertificate
                    || connectResult == VpnErrorCode.BadCACertificate
                    || connectResult == VpnErrorCode.ServerNameError
                    || connectResult == VpnErrorCode.CrlMissing
                    || connectResult == VpnErrorCode.CrlCertRevoked
                    )
                {
                    // Certificate-type errors get five retries 5 s apart, and the sixth such
                    // failure marks the site Down with that error and stops. Example: failures 1
                    // to 5 each wait 5000 ms; failure 6 makes the count 6, which is above 5, so it
                    // aborts.
                    certFailuresCount++;
                    if (certFailuresCount <= 5)
                    {
                        Log.Warn($"SSL Error ({connectResult}) while connecting with site. Certificate errors can be caused by expired certificates, clock skew or network issues. Retrying connection. Attempt {certFailuresCount}/{5}");

                        // False means logout interrupted the wait, which ends the loop.
                        if (!SleepWithCancellation(5000))
                            break;
                    }
                    else
                    {
                        Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                        SetSiteStatus(site.Name, null, null, null, VpnSiteStatus.Down, connectResult);
                        break;
                    }
                }
                else
                {
                    // Any other error retries every 2 s for as long as _keepConnecting stays true.
                    if (!SleepWithCancellation(2000))  // pause before reconnecting
                        break;
                }
            }
        }

        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var parts = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var parts = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// The removal methods split the route the same way and skip work when the native handle is
        /// zero.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var parts = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var parts = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Runs on the loop thread; _proxyRunning tells the finalizer whether to stop the proxy. A
        /// non-zero result from sdp_proxy_run throws on this background thread and leaves
        /// _proxyRunning true.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero && SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                throw new ApplicationException("SdpProxy Aborted!");
            }
            _proxyRunning = false;
        }

        /// <summary>
        /// Sleeps in slices of at most 100 ms, checking _keepConnecting between them, and returns
        /// its final value. Example: 5000 ms takes 50 slices, but a logout partway through returns
        /// false within about 100 ms.
        /// </summary>
        private bool SleepWithCancellation(int milliseconds)
        {
            while (milliseconds > 0 && _keepConnecting)
            {
                var sleepMs = Math.Min(100, milliseconds);
                System.Threading.Thread.Sleep(sleepMs);
                milliseconds -= sleepMs;
            }
            return _keepConnecting;
        }
    }
}
