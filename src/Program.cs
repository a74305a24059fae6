using Shared.Debug;

namespace Shared.Client;

public static class Program
{
    /// <summary>
    /// Runs the program until the UI calls quit. The log goes to program.log in the data folder.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var settings = StartSettings.Parse(args);
        Directory.CreateDirectory(settings.DataFolder);
        Log.Level = settings.LogLevel;
        Log.FilePath = Path.Combine(settings.DataFolder, "program.log");
        await using (var host = await ClientHost.StartAsync(settings))
        {
            Console.WriteLine($"UI: ws://127.0.0.1:{settings.UiPort}/?token={settings.UiAuthToken}");
            var signIn = host.Composition.SignInServices;
            Console.WriteLine($"OIDC: {signIn.OidcRedirectUrl}, SAML: {signIn.SamlRedirectUrl}");
            await host.Quit;
        }

        Log.Info("Quit.");
        return 0;
    }
}
