using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The controller's message of the day, for the user to confirm.
/// </summary>
public class MotdConsumable(string? controllerHost, string messageOfTheDay, bool fullScreen) : IConsumable
{
    public string? ControllerHost { get; } = controllerHost;

    public string MessageOfTheDay { get; } = messageOfTheDay;

    public bool FullScreen { get; } = fullScreen;

    public static MotdConsumable GetFullScreen(string? controllerHost, string messageOfTheDay)
    {
        return new MotdConsumable(controllerHost, messageOfTheDay, true);
    }
}
