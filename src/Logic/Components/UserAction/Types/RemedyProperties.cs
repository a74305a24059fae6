namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Which claim a remedy grants (ClaimSuffix), through which identity provider.
/// </summary>
public class RemedyProperties(string? claimSuffix, Guid providerId, string? name)
{
    public string? ClaimSuffix { get; } = claimSuffix;

    public Guid ProviderId { get; } = providerId;

    public string? Name { get; } = name;
}
