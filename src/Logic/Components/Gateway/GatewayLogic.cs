using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    /// <summary>
    /// Polled gateway connection: each due Process call advances login, token update and
    /// unreachable-site reporting by at most one step, driven by token events from the provider and
    /// device consumer.
    /// </summary>
    public class GatewayLogic : IGatewayLogic
    {
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }

        private IControlChannelClient _controlChannelClient;
        private IControlChannelRequestHandler _loginRequestHandler;
        private IControlChannelRequestHandler _updateTokensRequestHandler;
        /// <summary>
        /// Starts at Login so the first pass that has a connection sends a login request.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;
        private bool _waitingClaimsTokenUpdate;
        private bool _hasIncomingTokenDuringRequest;
        private IEnumerable<SiteIdentifier> _pendingUnreachableSites;
        private bool _invalidClaimsTokenDetected;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly RetryTimer _reconnectRetryTimer;
        private readonly RetryTimer _unreachableSiteTimer;
        private readonly object _controlChannelDisposeLock = new object();

        private readonly string _siteId;
        private readonly string _debugName;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// A non-null pending list counts even when empty, because an empty list still has to be
        /// sent to clear earlier reports.
        /// </summary>
        public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing || _pendingUnreachableSites != null;

        public string GatewayName { get; }

        public GatewayLogic(string siteId,
            string gatewayName,
            string debugName,
            IControlChannelFactory controlChannelFactory,
            ITokenProvider tokenProvider,
            IDeviceClaimsTokenConsumer deviceTokenConsumer,
            RetryTimer reconnectRetryTimer,
            RetryTimer unreachableSiteTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _reconnectRetryTimer = reconnectRetryTimer;
            _unreachableSiteTimer = unreachableSiteTimer;

            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;

            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }

        private void ChangeTimeoutState(RetryTimer.TimerState state)
        {
            _reconnectRetryTimer.State = state;
        }

        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        public void NotifySitesUnreachableUpdated(IEnumerable<SiteIdentifier> unreachableSites)
        {
            // Replaces any list not yet sent; only the latest set is ever reported.
            _pendingUnreachableSites = unreachableSites;

            if (_unreachableSiteTimer.State == RetryTimer.TimerState.Running)
            {
                // To prevent stale states, extend the timer interval. We don't want to notify the gateway
                // about the unreachable site, right after the site was marked unreachable. On the other hand,
                // we don't want to wait until the gateway is reconnected.
                _unreachableSiteTimer.ExtendInterval((TimePassed)3d);
            }
        }

        /// <summary>
        /// Drops any in-flight update handler so the next update request is built from the newest
        /// tokens. A pending Login is kept, since the login sends all current tokens anyway.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null;

            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
        {
            if (authenticationData == null)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken?.Info.TokenId}] supplied. Will send it."));
            NewTokenArrived();

            // Unblocks a login that was held back until a refreshed claims token arrived.
            _waitingClaimsTokenUpdate = false;
        }

        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            // Expired entitlement tokens would be rejected by the gateway, so no update is
            // scheduled for them.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return Task.CompletedTask;
            }

            Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));
            NewTokenArrived();
            return Task.CompletedTask;
        }

        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
        {
            if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity is not (TokenValidity.Valid or TokenValidity.AboutToExpire))
            {
                Log.Debug(_debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet."));
                return;
            }

            Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));
            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Unsubscribing stops the provider and consumer from calling into this instance after
        /// disposal.
        /// </summary>
        private void CleanUp()
        {
            DisposeControlChannel();

            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;

            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        private void DisposeControlChannel()
        {
            // Handlers are cleared even when there is no client, so results from an old connection
            // are never polled on a new one.
            lock (_controlChannelDisposeLock)
            {
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;

                if (_controlChannelClient == null)
                {
                    return;
                }

                Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        /// <summary>
        /// Runs only when the reconnect timer is due; every caught exception falls through to mark
        /// the gateway disconnected.
        /// </summary>
        public void Process(Time currentTime)
        {
            if (!_reconnectRetryTimer.IsDue(currentTime))
            {
                return;
            }

            try
            {
                // Restarting the timer first means a failing pass waits a full interval before the
                // next attempt.
                _reconnectRetryTimer.Start(currentTime);

                var processResult = ProcessInternal(currentTime);
                // Cleared after any pass that does not throw and does not just wait for a reply,
                // so the single claims refresh is tied to back-to-back failures only.
                if (processResult != ProcessResult.Continue)
                {
                    _invalidClaimsTokenDetected = false;
                }

                if (processResult == ProcessResult.Failed)
                {
                    /* Lets keep the retry timer running here, to stop near real time retries during a transient restart of the
                     * Gateway with unbounded exponential backoff up to a certain limit for increased resilience.  */
                    IsConnected = false;
                }
                else
                {
                    _reconnectRetryTimer.ResetToDefault();

                    // Continue, Aborted, and Success while the channel is still connecting reset
                    // the backoff but do not set IsConnected.
                    if (processResult == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                    {
                        IsConnected = true;
                    }
                }

                return;
            }
            catch (ClaimsTokenInvalidException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {e.Message}."));

                // A second invalid-claims failure in a row means the refresh did not help.
                if (_invalidClaimsTokenDetected)
                {
                    /* The claims token is invalid, the claims token refresh would not help. We just wait until the user
                     * re-logins and a new claims token is supplied as soon as re-login is done. */
                    ChangeTimeoutState(RetryTimer.TimerState.Paused);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;
                    Log.Warn(_debugName.CreateCallerLog("Will try to refresh claims token once."));

                    /* The claims token could've been refreshed in the meanwhile. If that refresh failed (because
                     * it couldn't be completed) we can try to send the claims token again at least once after claims
                     * token is refreshed again. */
                    if (_tokenProvider.RefreshClaimsToken(e.TokenId))
                    {
                        // Login is then held until HandleClaimsTokenUpdated clears the waiting
                        // flag.
                        _tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {e.Message}. Will try to refresh."));

                /* The claims token could be refreshed in the meanwhile.
                 * If the refresh was successful, we will register for the claims token update event.
                 * Else (if failed), the claims token needs to be removed.
                 * For both cases, we do not have to reconnect before token update flows are completed. */
                _reconnectRetryTimer.ResetToDefault();

                if (_tokenProvider.UpdateTokenId(e.TokenId, 0))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{e.Message}."));

                /* The entitlement token could be refreshed in the meanwhile.
                 * If the refresh was successful, we will register for the entitlement token update event.
                 * Else (if failed), the entitlement token needs to be removed.
                 * For both cases, we do not have to reconnect before token update flows are completed. */

                _reconnectRetryTimer.ResetToDefault();
                // The return value is ignored here, unlike the claims case; the token action stays
                // as it was.
                _tokenProvider.UpdateTokenId(e.TokenId, 0);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{e.Message}'."));
                // A version mismatch will not go away by retrying, so further attempts are paused.
                ChangeTimeoutState(RetryTimer.TimerState.Paused);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(_debugName.CreateCallerLog("Session not found."));

                _reconnectRetryTimer.ResetToDefault();
                // The server no longer knows this session, so a full login is needed; the waiting
                // flag is cleared so that login is not held back.
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException e)
            {
                // Lets not reset the retry timer here, so we increase resilience for transient restarts of the Gateway
                // with unbounded exponential backoff up to a certain limit
                Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{e.Message}'."));
            }
            catch (Exception e) when (e is InvalidDeviceClaimsException or OperationFailedException)
            {
                // The backoff is left running, so these failures are retried with growing delays.
                Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{e.Message}'."));
            }

            IsConnected = false;
        }

        private ProcessResult ProcessInternal(Time currentTime)
        {
            // Expired tokens cannot log in, so no connection is attempted and the backoff keeps
            // growing until they are renewed.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
                _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            if (_controlChannelClient?.Connection == Connection.Disconnected)
            {
                Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
                // The dead client is disposed here and a new one is created in this same pass.
                DisposeControlChannel();
            }

            if (_controlChannelClient != null)
            {
                return ProcessApis(currentTime);
            }

            Log.Info(_debugName.CreateCallerLog($"Creating a new connection."));

            try
            {
                _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
            }
            catch (IOException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {e.Message}."));
                return ProcessResult.Failed;
            }

            // A fresh connection starts with no outstanding requests from the previous one.
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;

            // For each new connection made, we need to perform a login request.
            _tokenAction = TokenActions.Login;

            return ProcessApis(currentTime);
        }

        /// <summary>
        /// Order is login, then token update, then unreachable sites; returns Success while the
        /// channel is not yet connected so that no failure is counted.
        /// </summary>
        private ProcessResult ProcessApis(Time currentTime)
        {
            var controlChannelClient = _controlChannelClient;

            if (controlChannelClient == null || controlChannelClient.Connection != Connection.Connected)
            {
                return ProcessResult.Success;
            }

            // While a claims refresh is awaited, the action stays Login, which also blocks updates
            // and site reports.
            if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                var loginRequestResult = HandleLoginRequest(controlChannelClient);

                // Aborted means the entitlement token expired and a renewal was triggered; it
                // skips the result handling and falls through to the flag check.
                if (loginRequestResult != ProcessResult.Aborted)
                {
                    if (loginRequestResult == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                    }

                    if (loginRequestResult != ProcessResult.Success)
                    {
                        return loginRequestResult;
                    }

                    Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
                }

                /* With this implementation, there can be only one token refresh request at a time.
                 * Incoming multiple token updates will only result with one token update request and after that
                 * token update is requested again. */
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return loginRequestResult;
                }

                _tokenAction = TokenActions.Update;
            }

            if (_tokenAction == TokenActions.Update)
            {
                var updateTokensRequestResult = HandleUpdateTokensRequest(controlChannelClient);

                if (updateTokensRequestResult != ProcessResult.Aborted)
                {
                    if (updateTokensRequestResult == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                    }

                    if (updateTokensRequestResult != ProcessResult.Success)
                    {
                        return updateTokensRequestResult;
                    }

                    Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));

                    if (_hasIncomingTokenDuringRequest)
                    {
                        // The action stays Update, so newer tokens go out on a later pass.
                        return ProcessResult.Continue;
                    }
                }

                // An Aborted update (nothing to send) also ends the token action.
                _tokenAction = TokenActions.Nothing;
            }

            if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
            {
                /* We start a timer first before reporting unreachable sites. Having that timer allows for transient
                fluctuations of sites that are between the thresholds without impacting unreachable messages being sent. */
                if (_pendingUnreachableSites.Any())
                {
                    // A paused timer means this batch has not been timed yet; the first pass only
                    // starts the delay.
                    if (_unreachableSiteTimer.State == RetryTimer.TimerState.Paused)
                    {
                        _unreachableSiteTimer.Start(currentTime);
                        return ProcessResult.Success;
                    }

                    if (!_unreachableSiteTimer.IsDue(currentTime))
                    {
                        return ProcessResult.Success;
                    }
                }

                // A snapshot, so later changes to the caller's sequence do not alter what was
                // sent.
                var unreachableSites = _pendingUnreachableSites.ToList();
                Log.Debug(_debugName.CreateCallerLog($"Sending unreachable sites {unreachableSites.Select(s => s.Name).ToQuotedArrayString()}."));
                controlChannelClient.BeginSendUnreachableSites(unreachableSites);

                // Clears the pending messages immediately after dispatch, even though it's an eventual consistency
                // we don't want to enqueue stale messages on disconnected gateways.
                _pendingUnreachableSites = null;
                // Lets the next batch start its own delay.
                _unreachableSiteTimer.ResetToDefault();
            }

            return ProcessResult.Success;
        }

        /// <summary>
        /// Returns Aborted for an expired entitlement token, Continue while the reply is pending,
        /// Failed on rejection, and Success otherwise.
        /// </summary>
        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            var entitlementTokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
            var entitlementTokenExpirationTime = entitlementTokenInfo?.ExpirationTime;
            var now = DateTime.Now;
            if (entitlementTokenExpirationTime.HasValue && entitlementTokenExpirationTime < now)
            {
                Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.ResetToDefault();
                _tokenProvider.UpdateTokenId(entitlementTokenInfo.Value.TokenId, 0);
                return ProcessResult.Aborted;
            }

            // Every new connection must send login request first.
            _loginRequestHandler ??= CreateLoginRequest(controlChannelClient);

            if (_loginRequestHandler == null)
            {
                return ProcessResult.Success;
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var loginRequestHandler = _loginRequestHandler;
            _loginRequestHandler = null;

            // The handler is cleared before its result is read, so a rejected login is sent again
            // as a new request on a later pass.
            if (!loginRequestHandler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        /// <summary>
        /// Needs claims, device claims and entitlement tokens; returns null if any is missing.
        /// </summary>
        private IControlChannelRequestHandler CreateLoginRequest(IControlChannelClient controlChannelClient)
        {
            var claimsToken = _tokenProvider.ClaimsToken;

            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            if (deviceClaimsToken == null)
            {
                Log.Warn("Device claims token is null.");
                return null;
            }

            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
            if (entitlementToken == null)
            {
                Log.Warn("Entitlement token is null.");
                return null;
            }

            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Logging in."));

            // Cleared just before sending, so only tokens that arrive after this point count as
            // newer than the request.
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
        }

        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            // Reuses the request in flight; NewTokenArrived nulls it to force a rebuild.
            _updateTokensRequestHandler ??= CreateTokenUpdateRequest(controlChannelClient);

            if (_updateTokensRequestHandler == null)
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var updateTokensRequestHandler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;

            if (!updateTokensRequestHandler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        private IControlChannelRequestHandler CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
        {
            // Expired tokens are sent as null; a request is made only if at least one token
            // remains.
            var claimsToken = _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired ? _tokenProvider.ClaimsToken : null;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            var entitlementToken = _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired ? _tokenProvider.GetEntitlementToken(_siteId) : null;

            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Updating tokens."));

            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
        }
    }
}
