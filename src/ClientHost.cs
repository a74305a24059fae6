using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;

namespace Shared.Client;

/// <summary>
/// The running program as the start builds it: the composition over the data folder, the UI
/// listener on 127.0.0.1 (the composition holds the OIDC and SAML listeners), and the business
/// loop on its own thread.
/// </summary>
public sealed class ClientHost : IAsyncDisposable
{
    private readonly IServiceListener _listener;
    private readonly TaskCompletionSource _quit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task _loop = Task.CompletedTask;

    private ClientHost(ClientComposition composition, StartSettings settings)
    {
        Composition = composition;
        var statusProvider = composition.StatusProvider;
        statusProvider.OnShutdown += () => _quit.TrySetResult();
        var liveAppFactory = new EmpowerLiveAppFactory(statusProvider, new EmpowerIncomingContractLogic(statusProvider), settings.ClientType == ClientType.Web);
        _listener = new TcpServiceListener(liveAppFactory, settings.UiPort, false, settings.UiAuthToken);
        _listener.OnShutdown += statusProvider.Shutdown;
    }

    public ClientComposition Composition { get; }

    /// <summary>
    /// Completes when the UI asks the program to quit.
    /// </summary>
    public Task Quit => _quit.Task;

    public static async Task<ClientHost> StartAsync(StartSettings settings)
    {
        var host = new ClientHost(await ClientComposition.CreateAsync(settings.DataFolder, settings.ClientType,
            samlPort: settings.SamlPort, oidcPort: settings.OidcPort).ConfigureAwait(false), settings);
        host._listener.Start();
        var businessLogic = host.Composition.BusinessLogic;
        await businessLogic.WaitForReady().ConfigureAwait(false);
        host._loop = Task.Factory.StartNew(businessLogic.StartAsync, TaskCreationOptions.LongRunning).Unwrap();
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        Composition.BusinessLogic.Shutdown();
        await _loop.ConfigureAwait(false);
        _listener.Dispose(true);
        await Composition.BusinessLogic.DisposeAsync().ConfigureAwait(false);
    }
}
