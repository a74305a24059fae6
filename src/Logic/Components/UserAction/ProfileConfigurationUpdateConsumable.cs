using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// A new profile configuration of an administrator; accepting it runs the callback.
/// </summary>
public class ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration) : IConsumable
{
    public Func<Task> ApplyProfileConfiguration { get; } = applyProfileConfiguration;
}
