using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Offers the user to apply a new profile configuration of an administrator.
/// </summary>
public class ProfileConfigurationUpdateAction : IUserAction
{
    public string Id { get; } = Guid.NewGuid().ToString();
}
