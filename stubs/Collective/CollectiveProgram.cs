// Stand-in for the collective (controller and gateways), which lives outside this program.
namespace Collective;

public static class CollectiveProgram
{
    /// <summary>
    /// Arguments: [data file (default: collective.json beside the program)] [controller port (default: 8443)].
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "collective.json");
        var port = args.Length > 1 ? int.Parse(args[1]) : 8443;

        await using var controller = new ControllerServer(CollectiveData.Load(dataFile));
        GatewayControl.StartGateways(controller);
        var url = await controller.StartAsync(port);
        Console.WriteLine($"Controller: {url}");
        Console.WriteLine($"CA fingerprint: {controller.Ca.Fingerprint}");
        Console.WriteLine($"Identity providers: {string.Join(", ", controller.Data.IdentityProviders.Select(provider => provider.Name))}");
        foreach (var provider in controller.Data.IdentityProviders)
        {
            Console.WriteLine($"Profile URL: {ProfileUrl(url, controller.Ca.Fingerprint, provider.Name!)}");
        }

        controller.Gateways.ForEach(gateway => Console.WriteLine($"Gateway of {gateway.Site.Name}: 127.0.0.1:{gateway.Server.Port}"));
        Console.WriteLine("Stop with Ctrl+C.");
        await controller.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>
    /// The profile URL the program accepts for this controller and identity provider (see the README).
    /// </summary>
    public static string ProfileUrl(string controllerUrl, string caFingerprint, string identityProvider)
    {
        return $"{controllerUrl}/?caFingerprint={caFingerprint}&identityProvider={Uri.EscapeDataString(identityProvider)}";
    }
}
