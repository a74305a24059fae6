namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something the user-action logic turns into actions for the user.
/// </summary>
public interface IConsumable;
