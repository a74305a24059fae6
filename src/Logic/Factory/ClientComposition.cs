using Devices;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Updates.Logic.Download;
using Shared.Proxy;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// The program's logic, built once at the start over one data folder, each part after those it
/// needs: settings and storage, setup, the status provider, the sessions, then the business loop.
/// The start runs the loop with BusinessLogic.WaitForReady and StartAsync, and the UI talks to the
/// status provider.
/// </summary>
public class ClientComposition
{
    private ClientComposition(string dataFolder, ClientType clientType, ProxyVpnDevice vpnDevice, Func<int>? userSecondsIdle, int processLoopWait,
        bool waitForReady, int connectionTimeout, int samlPort, int oidcPort)
    {
        SettingsManager = FileSettingsManager.Load(dataFolder);
        SecureStorage = new FileSecureStorage(dataFolder);
        var appConfiguration = new AppConfiguration(SettingsManager, SecureStorage, new PlatformTools());
        var logPackageHandler = new LogPackageHandler();
        var systemInformationProvider = new SystemInformationProvider();
        SessionCollection = new SessionCollection();
        var setup = new Setup(dataFolder, SecureStorage, SessionCollection);
        var appSettings = new AppSettings(setup, clientType, SettingsManager);
        SetupLogic = new SetupLogic(setup, SettingsManager, () => ControllerLoginApiFactory.Create(SecureStorage, systemInformationProvider, setup, connectionTimeout));
        var versionUpdateLogic = new VersionUpdateLogic(new UpdateDownloader(new HttpClient(), dataFolder));
        StatusProvider = new StatusProvider(SetupLogic, logPackageHandler, SettingsManager, SecureStorage, systemInformationProvider, versionUpdateLogic,
            appSettings, SessionCollection);
        SignInServices = new SignInServices(samlPort, oidcPort, appSettings.AutoSaml, SettingsManager.SmartCard, SettingsManager.SecurityKey);
        StatusProvider.OnShutdown += SignInServices.Dispose;
        var sessionLogicFactory = new SessionLogicFactory(appConfiguration, appSettings, systemInformationProvider, logPackageHandler,
            versionUpdateLogic, StatusProvider, vpnDevice, connectionTimeout, SignInServices);
        SessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, SessionCollection,
            new ClientIdleLogic(userSecondsIdle ?? (() => UserInput.SecondsIdle(SettingsManager.UserInput))));
        StatusProvider.SessionCollectionLogic = SessionCollectionLogic;
        BusinessLogic = BusinessLogic.Create(SetupLogic, StatusProvider, SessionCollectionLogic, processLoopWait, waitForReady);
    }

    public FileSettingsManager SettingsManager { get; }

    public FileSecureStorage SecureStorage { get; }

    public SessionCollection SessionCollection { get; }

    public SignInServices SignInServices { get; }

    public SetupLogic SetupLogic { get; }

    public StatusProvider StatusProvider { get; }

    public SessionCollectionLogic SessionCollectionLogic { get; }

    public BusinessLogic BusinessLogic { get; }

    /// <param name="dataFolder">Settings, profiles, secure storage.</param>
    /// <param name="userSecondsIdle">The user's idle seconds, for the inactivity sign-out; by default those of the
    /// user input stand-in named in the settings.</param>
    /// <param name="processLoopWait">Milliseconds between two passes of the business loop.</param>
    /// <param name="waitForReady">Stay idle until the UI is ready.</param>
    /// <param name="connectionTimeout">Seconds a controller request may take.</param>
    /// <param name="samlPort">Loopback port of the SAML listener; 0 for a free one.</param>
    /// <param name="oidcPort">Loopback port of the OIDC listener; 0 for a free one.</param>
    public static async Task<ClientComposition> CreateAsync(string dataFolder, ClientType clientType = ClientType.Desktop, Func<int>? userSecondsIdle = null,
        int processLoopWait = 100, bool waitForReady = true, int connectionTimeout = 10, int samlPort = 0, int oidcPort = 0)
    {
        var vpnDevice = await ProxyVpnDevice.CreateAsync().ConfigureAwait(false);
        return new ClientComposition(dataFolder, clientType, vpnDevice, userSecondsIdle, processLoopWait, waitForReady, connectionTimeout,
            samlPort, oidcPort);
    }
}
