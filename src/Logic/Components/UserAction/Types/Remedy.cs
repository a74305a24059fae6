using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// What a gateway asks of the user before it grants access. Remedies of one group are
/// alternatives.
/// </summary>
public abstract class Remedy(string? message, string? actionIdentifier, string? groupId) : IConsumable
{
    public string? Message { get; } = message;

    public string? ActionIdentifier { get; } = actionIdentifier;

    public string? GroupId { get; } = groupId;

    public override string ToString()
    {
        return $"{GetType().Name} '{Message}' (action '{ActionIdentifier}', group '{GroupId}')";
    }
}

/// <summary>
/// A message to show the user.
/// </summary>
public class RemedyDisplayMessage(string? message, string? actionIdentifier, string? groupId = null) : Remedy(message, actionIdentifier, groupId);

/// <summary>
/// A one-time code the user enters for the identity provider of the properties.
/// </summary>
public class RemedyOtp(string? message, RemedyProperties properties, string? actionIdentifier, string? groupId = null) : Remedy(message, actionIdentifier, groupId)
{
    public RemedyProperties Properties { get; } = properties;
}

/// <summary>
/// The user's password, entered again.
/// </summary>
public class RemedyEnterPassword(string? message, RemedyProperties properties, string? actionIdentifier, string? groupId = null) : Remedy(message, actionIdentifier, groupId)
{
    public RemedyProperties Properties { get; } = properties;
}

/// <summary>
/// The user's reason for the access.
/// </summary>
public class RemedyReason(string? message, RemedyProperties properties, string? actionIdentifier, string? groupId = null) : Remedy(message, actionIdentifier, groupId)
{
    public RemedyProperties Properties { get; } = properties;
}
