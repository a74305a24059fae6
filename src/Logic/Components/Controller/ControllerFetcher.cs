/*
 * Wraps an injected REST fetcher with the controller's calls for authentication, authorization,
 * certificates, identity providers, device scripts, log upload and logout. Each public method
 * builds a request contract and usually a Bearer header made from the claims tokens. It then sends
 * the request through RequestAsync with a location of the form "VERB:path", which turns a 406
 * reply into an API-version exception. Authentication replies pass through
 * RequestAuthenticationResponseAsync, which drops script claims and checksums unless a signed
 * Verified DNS Names JWT lists this controller's hostname or its SHA-256 hash. The instance keeps
 * the hostname given at construction and a flag that, after the first 405 reply, sends every later
 * OTP seed initialisation as GET.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Implements IControllerFetcher and disposes the fetcher passed to its constructor when it is
    /// itself disposed.
    /// </summary>
    public class ControllerFetcher : IControllerFetcher
    {
        #region Fetcher

        /// <summary>
        /// Transport for every request and for the log upload. Connect, reset and dispose are
        /// forwarded straight to it.
        /// </summary>
        private readonly IRestFetcher _fetcher;

        /// <summary>
        /// Paths hold no host part. Callers prefix them with the HTTP verb as "VERB:path" before
        /// handing them to the fetcher.
        /// </summary>
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// {0} is filled with the provider Guid by string.Format, and only the GET fallback uses
        /// it.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        /// <summary>
        /// {0} is the log id and {1} is the hostname passed to UploadLogsAsync, not the stored
        /// _hostname.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";

        /// <summary>
        /// PEM public key tried first when verifying Verified DNS Names JWTs. A token that verifies
        /// with it is treated as non-test, and its lifetime is not capped.
        /// </summary>
        private const string LicensePublicKey = "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\nny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\nsAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\nj6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\nLGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\nZ/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\nh+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\nd/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\nh/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\nMrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\nF4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n-----END PUBLIC KEY-----";
        /// <summary>
        /// Command name of on-demand claims that run device scripts. Such claims are removed
        /// whenever the DNS-name check does not pass.
        /// </summary>
        private const string RunScriptCommandName = "runScript";

        /// <summary>
        /// Set once a POST to the OTP initialise endpoint returns 405, after which this instance
        /// goes straight to the GET form. Nothing here clears it, ResetConnection included.
        /// </summary>
        private bool _oldController;
        /// <summary>
        /// Hostname matched, in plain form or as a SHA-256 hash, against the entries in Verified
        /// DNS Names JWTs.
        /// </summary>
        private string _hostname;

        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            _fetcher = fetcher;
            _hostname = hostname;
        }

        public Task ConnectAsync()
        {
            return _fetcher.ConnectAsync();
        }

        public void Dispose()
        {
            _fetcher.Dispose();
        }

        /// <summary>
        /// Builds the Authorization header from the claims token and, when given, the device claims
        /// token. A null claims token becomes an empty string rather than being left out, so a
        /// header is still produced.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken,
            DeviceClaimsToken deviceClaimsToken = null)
        {
            AuthTokenContract claimsTokenContract;

            // Only AuthorizeAsync passes a device claims token. Every other caller gets a contract
            // holding just the claims token.
            if (deviceClaimsToken != null)
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken?.Token ?? "",
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                };
            }
            else
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken?.Token ?? "",
                };
            }

            var authorizationHeader = new AuthorizationHeader
            {
                Authorization = CreateAuthorizationBearer(claimsTokenContract),
            };

            // Only the header length is logged, not its content.
            Log.Debug($"AuthorizationHeader size={authorizationHeader.Authorization.Length}");
            return authorizationHeader;
        }

        /// <summary>
        /// The value is "Bearer " plus the Base64 of the contract's UTF-8 JSON, not a signed token.
        /// For example, JSON of 3 bytes gives 4 Base64 characters after the prefix.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var serializedContract = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            return "Bearer " + Convert.ToBase64String(serializedContract);
        }

        /// <summary>
        /// Single path for JSON requests, where location carries the verb, e.g.
        /// "GET:/authorization/", and extraTimeout goes to the fetcher unchanged. Exceptions other
        /// than 406, such as 404 and 405, reach the callers, and some callers catch them.
        /// </summary>
        private async Task<TOut> RequestAsync<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null, int extraTimeout = 0)
            where TOut : new()
        {
            try
            {
                return await _fetcher.FetchAsync<TOut, TIn>(location, data, header, extraTimeout)
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (HttpNotAcceptableException e)
            {
                // A 406 means the controller rejected the client's API version. The body is parsed
                // into an error contract and kept on the new exception, with the HTTP exception as
                // its inner exception.
                var responseBody = NotAcceptableRestErrorContract.FromBody(e.Body);
                throw new ControllerApiVersionIncompatibleException(e.Message, e, responseBody);
            }
        }

        public void ResetConnection()
        {
            _fetcher.ResetConnection();
        }

        /// <summary>
        /// Returns the parsed contract and whether a test key verified it. The production key is
        /// tried first, then each test key in order, and the first key that verifies wins. If no
        /// key verifies, or the token is malformed, the result is (null, false) instead of an
        /// exception.
        /// </summary>
        private static (VerifiedDnsNamesContract, bool?) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            try
            {
                try
                {
                    return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, LicensePublicKey), false);
                }
                catch (CryptographicException signatureException)
                {
                    Log.Warn($"Failed to verify Verified DNS Names JWT. {signatureException.Message}. Will try with the test keys.");
                    // Signature failures from test keys are skipped one at a time. A
                    // FormatException is not caught here, so it leaves the loop and reaches the
                    // outer handler.
                    foreach (var testLicensePublicKey in LicensePublicKeys.LicenseTestPublicKeys)
                    {
                        try
                        {
                            return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, testLicensePublicKey), true);
                        }
                        catch (CryptographicException)
                        {
                            // Ignore this exception and try with the next key
                        }
                    }

                    // Falls through to the (null, false) return below.
                    Log.Warn($"Failed to verify Verified DNS Names JWT with the test keys as well. {signatureException.Message}. Ignoring it.");
                }
            }
            catch (FormatException exc)
            {
                Log.Warn($"Format error on Verified DNS Names JWT. {exc.Message}. Ignoring it.");
            }

            return (null, false);
        }

        /// <summary>
        /// Returns true as soon as one JWT verifies, has not expired, passes the test-key lifetime
        /// cap, and lists the hostname or its hash. An empty list, or a list where every token
        /// fails, returns false.
        /// </summary>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            // The hash is computed once and checked against each token's Hashes. This lets a token
            // vouch for the hostname without naming it.
            string hash = Crypto.ComputeSha256Hash(_hostname);
            Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {hash}");

            foreach (string jwt in verifiedDnsNamesJwts)
            {
                var (contract, isTest) = VerifyAndParseVerifiedDnsNamesJwt(jwt);
                if (contract != null)
                {
                    Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {contract.Expiration}, " +
                        $"Names: {contract.Names.ToArrayString()}, Hashes: {contract.Hashes.ToArrayString()}");

                    // Expiration is compared against UtcNow, and a token already past it is
                    // skipped.
                    if (contract.Expiration < DateTime.UtcNow)
                    {
                        Log.Warn($"Verified DNS Names JWT is expired. Ignoring it.");
                        continue;
                    }

                    // Test-key tokens count only if they expire within 7 days from now. For
                    // example, one expiring in 10 days is skipped, while one expiring in 3 days is
                    // accepted.
                    if (isTest is true && (contract.Expiration - DateTime.UtcNow).TotalDays > 7)
                    {
                        Log.Warn($"Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                        continue;
                    }

                    // Names and Hashes may each be null, and a null list is simply not checked. A
                    // match in either list is enough.
                    if (contract.Names != null && contract.Names.Contains(_hostname))
                    {
                        return true;
                    }

                    if (contract.Hashes != null && contract.Hashes.Contains(hash))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Shared by every call that returns authentication data. It posts the contract, turns a
        /// null body into an internal-error message, parses the claims token, and then filters
        /// device scripts.
        /// </summary>
        private async Task<AuthenticationData> RequestAuthenticationResponseAsync<TContract>(
            TContract authenticationContract, AuthorizationHeader authorizationHeader, string location, int extraTimeout = 0)
        {
            var authenticationResponse = await RequestAsync<AuthenticationResponseContract, TContract>($"POST:{location}",
                authenticationContract, authorizationHeader, extraTimeout).ConfigureAwait(continueOnCapturedContext: false);

            if (authenticationResponse == null)
            {
                throw new ErrorMessageException(Resources.DisplayMessages.InternalError);
            }

            var claimsToken = TokenParser.ParseClaimsToken(authenticationResponse.ClaimsToken);
            var onDemandClaims = authenticationResponse.OnDemandClaims;
            var deviceScriptChecksums = authenticationResponse.DeviceScriptChecksums;

            // Filtering runs only when checksums arrived. Otherwise the on-demand claims are
            // returned as received.
            if (deviceScriptChecksums.Count > 0)
            {
                // With no JWTs at all, the hostname check is skipped and scripts are dropped. Both
                // the runScript claims and the checksums are cleared, so the two stay consistent.
                if (authenticationResponse.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != RunScriptCommandName).ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
                else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(authenticationResponse.VerifiedDnsNamesJwts))
                {
                    // Same removal as above, applied when every JWT fails verification, is
                    // expired, breaks the test-key cap or lacks the hostname.
                    Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != RunScriptCommandName).ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
            }

            // Apart from the token, the claims and the checksums, every field is copied from the
            // response as is.
            return new AuthenticationData(
                claimsToken,
                onDemandClaims,
                deviceScriptChecksums,
                authenticationResponse.OnBoardingCookie,
                authenticationResponse.DnsServers,
                authenticationResponse.DnsSearchDomains,
                authenticationResponse.BlockLocalDnsRequests,
                authenticationResponse.EnforceWindowsNetworkProfileAsDomain,
                authenticationResponse.PasswordWarning,
                authenticationResponse.InactivityTimeoutMinutes,
                authenticationResponse.NetworkInactivityTimeoutEnabled);
        }

        /// <summary>
        /// Tries POST first so the user password travels in the body. On a 405 it marks the
        /// controller as old and repeats the call via GET, which carries no password.
        /// </summary>
        public async Task<IOtpSeed> InitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId, string password)
        {
            if (_oldController)
            {
                // Later calls on an old controller skip the POST attempt entirely, and the
                // password is not used.
                return await OldInitializeOtpSeedAsync(claimsToken, providerId);
            }

            Log.Trace("[InitializeOtpSeed]");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            try
            {
                var initOtpResponse = await RequestAsync<OtpInitializationResponseContract, object>($"POST:{UriInitializeOtpSeedPost}",
                    new OtpInitializeRequestContract()
                    {
                        UserPassword = password,
                        ProviderId = providerId.ToString(),
                    }, authorizationHeader).ConfigureAwait(continueOnCapturedContext: false);

                // A null response body yields a null seed.
                return initOtpResponse?.ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                // This will happen if the controller has not updated to a version with support for POST on this endpoint
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return await OldInitializeOtpSeedAsync(claimsToken, providerId)
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// GET form: the provider id goes in the query string and the request has no body.
        /// </summary>
        private async Task<IOtpSeed> OldInitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            string location = string.Format(UriInitializeOtpSeedGet, providerId);
            var initOtpResponse = await RequestAsync<OtpInitializationResponseContract, object>($"GET:{location}",
                null!, authorizationHeader).ConfigureAwait(continueOnCapturedContext: false);

            return initOtpResponse.ToSeed();
        }

        /// <summary>
        /// Primary login. The claims token is optional, and without it the request is sent with no
        /// Authorization header. The on-boarding cookie is copied into the contract before sending.
        /// </summary>
        public async Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider provider, DeviceInfo deviceInfo,
            ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            authenticationContract.OnBoardingCookie = onBoardingCookie;

            AuthorizationHeader authorizationHeader = null;
            if (claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader(claimsToken);
            }

            return await RequestAuthenticationResponseAsync(authenticationContract, authorizationHeader, UriAuthentication)
                .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Returns only the claims token of the result. The other authentication data, including
        /// the outcome of script filtering, is discarded.
        /// </summary>
        public async Task<ClaimsToken> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            OtpContract otpAuthenticationContract;
            // A non-null State marks a RADIUS challenge round, so the state is echoed back in the
            // RADIUS contract. Otherwise a plain OTP contract is sent.
            if (info.State is not null)
            {
                otpAuthenticationContract = new RadiusOtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    State = info.State,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                };
            }
            else
            {
                otpAuthenticationContract = new OtpContract()
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                };
            }

            // info.Timeout is passed through as the extra timeout for this request.
            var authResult = await RequestAuthenticationResponseAsync(otpAuthenticationContract, authorizationHeader, UriOtpAuthentication,
                info.Timeout).ConfigureAwait(continueOnCapturedContext: false);

            return authResult.ClaimsToken;
        }

        /// <summary>
        /// Sends whichever of the SAML response, ID token, signed data and password the info
        /// carries, and returns only the resulting claims token.
        /// </summary>
        public async Task<ClaimsToken> GetEnterPasswordClaimsTokenAsync(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var enterPasswordContract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties?.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties?.ProviderId is null || info.RemedyProperties.ProviderId == Guid.Empty ? null : info.RemedyProperties?.ProviderId.ToString(),
            };

            var authResult = await RequestAuthenticationResponseAsync(enterPasswordContract, authorizationHeader, UriEnterPassword)
                .ConfigureAwait(continueOnCapturedContext: false);

            return authResult.ClaimsToken;
        }

        /// <summary>
        /// Refresh is a GET with no body. A null response passes a null token string to the parser.
        /// </summary>
        public async Task<ClaimsToken> RefreshClaimsTokenAsync(ClaimsToken claimsToken)
        {
            Log.Debug($"Refreshing ClaimsToken");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var response = await RequestAsync<AuthenticationResponseContract, AuthTokenContract>
                ($"GET:{UriAuthenticationRefresh}", null, authorizationHeader).ConfigureAwait(continueOnCapturedContext: false);
            return TokenParser.ParseClaimsToken(response?.ClaimsToken);
        }

        /// <summary>
        /// Sends both tokens in one header and allows an extra timeout of 5 on top of the fetcher's
        /// own.
        /// </summary>
        public async Task<AuthorizationData> AuthorizeAsync(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            const int extraTimeout = 5;
            try
            {
                var authorizationHeader = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                var responseContract = await RequestAsync<AuthorizationResponseContract, AuthTokenContract>($"GET:{UriAuthorization}",
                    null, authorizationHeader, extraTimeout).ConfigureAwait(continueOnCapturedContext: false);

                return TokenParser.ParseAuthorizationData(responseContract);
            }
            catch (System.ArgumentNullException)
            {
                // The device claims token is logged to help trace the null key, then the same
                // exception is rethrown.
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
                throw;
            }
        }

        /// <summary>
        /// Sent with no Authorization header; the body is the provider's login contract built from
        /// the device info.
        /// </summary>
        public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            var initOtpResponse = await RequestAsync<OtpInitializationResponseContract, LoginContract>($"POST:{UriInitializeOnBoardingOtpSeed}",
                authenticationContract).ConfigureAwait(continueOnCapturedContext: false);

            return initOtpResponse.ToSeed();
        }

        /// <summary>
        /// Like GetClaimsTokenAsync, but attaches the OTP and the RADIUS state from an earlier
        /// round to the login contract. The result goes through the same script filtering.
        /// </summary>
        public async Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider, ClaimsToken claimsToken,
            DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            authenticationContract.Otp = new OnBoardingOtp
            {
                Otp = otp,
                State = onBoardingRadiusState,
            };

            AuthorizationHeader authorizationHeader = null;
            if (claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader(claimsToken);
            }

            return await RequestAuthenticationResponseAsync(authenticationContract, authorizationHeader, UriOnBoardingOtpAuthentication,
                extraTimeout).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Posts the public key for signing and returns the certificate string, or null when the
        /// response body is null.
        /// </summary>
        public async Task<string> SignVpnCertificateAsync(ClaimsToken claimsToken, string publicKey)
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var requestContract = new PublicKeyContract
            {
                PublicKey = publicKey
            };

            var response = await RequestAsync<CertificateContract, PublicKeyContract>($"POST:{UriSignCertificate}",
                requestContract, authorizationHeader).ConfigureAwait(continueOnCapturedContext: false);

            return response?.Certificate;
        }

        /// <summary>
        /// Sent without an Authorization header, so it can run before the client holds any token.
        /// </summary>
        public async Task<string> GetCaCertificateAsync()
        {
            Log.Debug("Retrieve CaCertificate");

            var response = await RequestAsync<CertificateContract, object>($"GET:{UriCaCertificate}", null)
                .ConfigureAwait(continueOnCapturedContext: false);

            return response?.Certificate;
        }

        /// <summary>
        /// Needs a claims token, unlike the current CA certificate request.
        /// </summary>
        public async Task<string> GetNextCaCertificateAsync(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var response = await RequestAsync<CertificateContract, object>($"GET:{UriNextCaCertificate}", null, authorizationHeader)
                .ConfigureAwait(continueOnCapturedContext: false);

            return response?.Certificate;
        }

        /// <summary>
        /// A 404 means no provider has that name and maps to null. The name is escaped so it stays
        /// a single path segment.
        /// </summary>
        public async Task<ProviderNameObject> GetProviderByNameAsync(string name)
        {
            try
            {
                return await RequestAsync<ProviderNameObject, object>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null)
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the by-name lookup, an IOException also maps to null here.
        /// </summary>
        public async Task<ProviderNameObject> GetProviderByIdAsync(Guid id)
        {
            try
            {
                return await RequestAsync<ProviderNameObject, object>($"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}", null)
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception e) when (e is HttpNotFoundException or System.IO.IOException)
            {
                return null;
            }
        }

        public async Task<List<DeviceScriptFileContract>> DownloadScriptsAsync(ClaimsToken claimsToken,
            IEnumerable<string> scriptsToDownload)
        {
            Log.Debug($"Downloading scripts");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);

            // Builds a repeated query parameter, so ["a b", "c"] becomes "name=a+b&name=c". An
            // empty sequence leaves "?name=" with an empty value.
            var scriptNames = string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode));
            var response = await RequestAsync<DeviceScriptFilesContract, object>($"GET:{UriDeviceScriptsDownload}?name={scriptNames}",
                    null, authorizationHeader)
                .ConfigureAwait(continueOnCapturedContext: false);

            return response?.Data;
        }

        public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
        {
            Log.Debug($"Uploading logs");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var destination = string.Format(UriUploadLogs, id, controllerHostname);
            // Calls UploadAsync directly instead of RequestAsync, so a 406 here is not turned into
            // the API-version exception.
            await _fetcher.UploadAsync(destination, filePath, authorizationHeader).ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task LogOutAsync(ClaimsToken claimsToken)
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // The response body is ignored. Using object as TOut meets the new() constraint on
            // RequestAsync.
            await RequestAsync<object, object>($"POST:{UriLogout}", null, authorizationHeader).ConfigureAwait(continueOnCapturedContext: false);
        }

        #endregion
    }
}
