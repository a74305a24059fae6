using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// A warning that the user's password expires.
/// </summary>
public class PasswordWarningConsumable(string message, DateTime? expires) : IConsumable
{
    public string Message { get; } = message;

    public DateTime? Expires { get; } = expires;
}
